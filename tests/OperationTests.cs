/*
 * Tests single firmware operations against the unit: partition mounts and sizes, the network
 * address, file hashes and web service detection. They also cover the update register, the LED,
 * clock and restart commands, and the backups written on both root partitions.
 */
using System.IO;
using System.Linq;
using Matrox;
using Xunit;
using static Matrox.MatroxSv2FirmwareComponents;

[Collection("Unit")]
public class OperationTests
{
    [Fact]
    public void PartitionNetworkAndFileQueries()
    {
        Unit unit = new Unit();
        MatroxSv2Firmware firmware = unit.Device().Firmware;
        // %mount% in VersionCommand is replaced by the folder where the partition is mounted.
        FileSystemComponent component = new FileSystemComponent { Name = "INFO", Group = "SV2", Path = "p1", VersionCommand = "cat %mount%/etc/fstab.rw ; echo $?" };
        NetworkAddress address = new NetworkAddress { Name = "eth0 address" };
        string version;

        firmware.GetComponentVersion(component, "/dev/mmcblk0", "/dev/mmcblk0p3", out version);
        // The expected version is the fstab line alone, without the exit status that the command
        // echoes after it.
        Assert.Equal("/dev/mmcblk0p3 / ext4 rw 0 1", version);
        Assert.Equal("/tmp/mmcblk0p1", firmware.GetPartitionMountPath("mmcblk0p1"));
        Assert.Equal("/tmp/mmcblk0p1", firmware.MountPartition("/dev/mmcblk0p1", true));
        Assert.Contains("/dev/mmcblk0p1 on /tmp/mmcblk0p1 type ext4 (rw,relatime)", File.ReadAllLines(unit["/var/lib/device/mounts"]));
        // p2 answers /rw, not a folder under /tmp.
        Assert.Equal("/rw", firmware.MountPartition("/dev/mmcblk0p2", true));
        Assert.Equal(262143, firmware.GetPartitionSize("/dev/mmcblk0", "p2"));
        Assert.Equal(3670015, firmware.GetLastPartitionBlock("/dev/mmcblk0"));
        Assert.True(firmware.CanCreateTempFolders());
        firmware.GetNetworkAddress(address);
        Assert.Equal("127.0.0.2", address.CurrentAddress);
        // The MAC address comes back without separators.
        Assert.Equal("001122334455", address.MacAddress);
        Assert.Equal(PackageFolder.Md5("console=ttyS0,115200 root=/dev/mmcblk0p3 rootwait\n"), firmware.GetFileMD5("/proc/cmdline"));
        // A file that does not exist gives an empty string rather than an exception.
        Assert.Equal(string.Empty, firmware.GetFileMD5("/missing"));
        File.AppendAllText(unit["/var/lib/device/processes"], "400 root mono Status.WebServiceHost.exe\n");
        // Detection goes by the process list: a running Status.WebServiceHost.exe counts for
        // "Status" but not for "Control".
        Assert.True(firmware.IsWebServiceRunning("Status"));
        Assert.False(firmware.IsWebServiceRunning("Control"));
    }

    [Fact]
    public void RegisterLedClockAndRestartCommands()
    {
        Unit unit = new Unit();
        MatroxSv2Firmware firmware = unit.Device().Firmware;

        firmware.SetUpdateRegister(UpdateRegisterState.Updating, 100);
        // Worked value: Updating is 0x100, and 100 percent is written as 0x163, that is 0x100 plus
        // 99; the cc file also gets 99.
        Assert.Equal("0x1EFC 00000163", File.ReadAllText(unit["/var/lib/device/registers"]).Trim());
        Assert.Equal("99\n", File.ReadAllText(unit["/rw/firmware/cc"]));
        firmware.SetLedFlashState(LedColor.Off, LedBlink.Off, true);
        firmware.SetDateTime();
        firmware.SendRestartCommand();
        firmware.SendRestartCommand(true, true);

        string[] log = unit.Log.Split('\n');
        Assert.Contains("setled.sh -i 0 -c 0 -b 0", log);
        Assert.Contains("hwclock -u -w", log);
        // Setting the time issues exactly one date command, alongside the hwclock write.
        Assert.Single(log, line => line.StartsWith("date -s "));
        // Each of the two SendRestartCommand calls logs one "reboot " line.
        Assert.Equal(2, log.Count(line => line == "reboot "));
        Assert.Contains("SolvitraResetCtrl-NoDrv -wrt 90 -wre -wrce", log);
        // The last register write carries 0x2xx, which is the Rebooting state.
        Assert.StartsWith("SolvitraReg -w 0x1EFC 0x000002", log.Last(line => line.StartsWith("SolvitraReg -w")));
    }

    [Fact]
    public void BackupsAreWrittenOnBothRootPartitions()
    {
        Unit unit = new Unit();
        MatroxSv2Firmware firmware = unit.Device().Firmware;
        File.WriteAllText(unit["/rw/firmware/info3.gg"], "APP=1\n");
        string otherFileSystem;

        firmware.PrepareFileSystemsForInfoFileWrite(out otherFileSystem);
        // The other root partition is mounted at /tmp/mmcblk0p1 so the info files can be written
        // there.
        Assert.Equal("/tmp/mmcblk0p1", otherFileSystem);
        firmware.ParfileBackup("infoP.gg");
        // The PAR backup lands in /etc/device on both root partitions with identical content.
        Assert.Equal(File.ReadAllText(unit["/etc/device/infoP.gg"]), File.ReadAllText(unit["/var/lib/device/p1/etc/device/infoP.gg"]));
        Assert.StartsWith("# PAR file", File.ReadAllText(unit["/etc/device/infoP.gg"]));
        Assert.True(firmware.ReadWriteBackUp());
        // infoB.gg on p1 is a tar.gz that holds info3.gg under tmp/.
        Assert.Contains("tmp/info3.gg", unit.Run("tar -tzf /var/lib/device/p1/etc/device/infoB.gg"));
        Assert.EndsWith("Backup done ! Version of Backup is ", unit.Messages.Last());
    }
}
