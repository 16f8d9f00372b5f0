/*
 * Drives update checks and updates through the local device against a fresh unit, using signed
 * packages built from the XML fragments below. Package writes the files, reuses or creates the
 * unit, repoints its share at the new folder and reads the package back. Each test then calls
 * CanUpdate, which prunes FirmwareComponentList to what must change, before UpdateComponents or
 * restart planning, and inspects the unit's files, log and reported messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Matrox;
using Xunit;
using static Matrox.MatroxSv2FirmwareComponents;

[Collection("Unit")]
public class UpdateTests
{
    /// <summary>
    /// The version command prints /etc/setup.version or none, then the exit status; setup.sh writes
    /// 1.0.0 into that file, so running it satisfies the listed version.
    /// </summary>
    const string Setup = "<Run><Name>SETUP</Name><File>setup.sh</File><Path>p3</Path><Command>%source%setup.sh</Command><VersionCommand>cat /etc/setup.version || echo none ; echo $?</VersionCommand><Version>1.0.0</Version></Run>";
    const string Application = "<FileSystem><Name>APPLICATION</Name><PrimaryComponent/><File>application.tar.gz</File><Path>p3</Path><VersionCommand>cat %mount%/opt/application/version || echo none ; echo $?</VersionCommand><Version>2.1.0</Version><Weight>4</Weight></FileSystem>";
    /// <summary>
    /// The unit reports this service as disable until it is updated.
    /// </summary>
    const string Service = "<Service><Name>WEB_SERVER</Name><ServiceName>webserver</ServiceName><Path>p3</Path><Version>enable</Version></Service>";

    PackageFolder package;
    Unit unit;
    MatroxSv2Firmware firmware;

    /// <summary>
    /// Writes the package with the given components, makes a unit that shares its folder and reads it
    /// </summary>
    UpdatePackageContents Package(string components, int minimumHardwareVersion = 1)
    {
        package = new PackageFolder();
        package.Write("setup.sh", "#!/bin/sh\necho 1.0.0 > /etc/setup.version\n");
        package.Write("monitor-1.2.3-1.x86_64.rpm", "rpm");
        Directory.CreateDirectory(package.Path + "app/opt/application");
        File.WriteAllText(package.Path + "app/opt/application/version", "2.1.0\n");
        package.TarGz("application.tar.gz", "app", ".");
        package.WriteSigned("update", "<UpdatePackage><MinimumHardwareVersion>" + minimumHardwareVersion + "</MinimumHardwareVersion><MaximumHardwareVersion>3</MaximumHardwareVersion><DevicePath>/dev/mmcblk0</DevicePath>" + components + "</UpdatePackage>");
        // An existing unit is reused so a test can prepare its files first; setting unit to null
        // forces a fresh one.
        unit = unit ?? new Unit();
        // Each call makes a new package folder, so the share set by the Unit constructor is
        // replaced.
        Environment.SetEnvironmentVariable("SV2_DEVICE_SHARE", package.Path);
        firmware = unit.Device(package.Path).Firmware;
        firmware.ProductInformation.PcbNumber = "Y7321-01";
        // Single requires the folder to yield exactly one package.
        return new MatroxSv2FirmwareComponents().ReadContentsFile(package.Path).Single();
    }

    static string[] Names(UpdatePackageContents contents)
    {
        return contents.FirmwareComponentList.Select(component => component.Name).ToArray();
    }

    [Fact]
    public void CanUpdateQueriesEachKindOfComponentOnTheUnit()
    {
        // DATA, the eth0 address and SERIAL are expected to drop out; SERIAL does because, with
        // %serialnumber% and %tools% substituted, its command prints SN100-/tmp/tools/, exactly
        // its listed version.
        UpdatePackageContents contents = Package(Setup + Application + Service
            + "<Partition><Name>DATA</Name><Path>p2</Path><Version>+100000</Version></Partition>"
            + "<Partition><Name>MAIN</Name><Path>p3</Path><Version>+9000000</Version></Partition>"
            + "<Network><Name>eth0 address</Name><Version>127.0.0.2</Version></Network>"
            + "<FileSystemImage><Name>IMAGE</Name><File>setup.sh</File><Path>p1</Path><ExtractedSize>100</ExtractedSize><VersionCommand>echo 1 ; echo $?</VersionCommand><Version>1</Version></FileSystemImage>"
            + "<FileSystem><Name>SERIAL</Name><VersionCommand>echo %serialnumber%-%tools% ; echo $?</VersionCommand><Version>SN100-/tmp/tools/</Version></FileSystem>");
        // Set before the check because SERIAL's command uses it.
        firmware.ProductInformation.SerialNumber = "SN100";

        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, 0));

        Assert.Equal(new[] { "SETUP", "APPLICATION", "WEB_SERVER", "MAIN", "IMAGE" }, Names(contents));
        Assert.Contains(unit.Messages, message => message.EndsWith("\"WEB_SERVER\" requires an update (current version disable)."));
        Assert.Contains(unit.Messages, message => message.EndsWith("\"DATA\" does not require an update."));
        Assert.Equal(1, firmware.ProductInformation.HardwareRevision);
        // The value SETUP reports is kept both in the combined persistent info and in info3.gg;
        // Substring(6) drops the six characters of SETUP=.
        Assert.Equal("none", firmware.DevicePersistentInfo.GetValueFromCombinedPersistentInfo("SETUP"));
        Assert.Equal("none", File.ReadAllLines(unit["/rw/firmware/info3.gg"]).Single(line => line.StartsWith("SETUP=")).Substring(6));
        // Checking the already pruned list again must add nothing to the unit's log.
        string log = unit.Log;
        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, 0));
        Assert.Equal(log, unit.Log);
    }

    [Fact]
    public void CanUpdateFromAVersionList()
    {
        UpdatePackageContents contents = Package(Setup + Application + Service);
        // Versions come from this list instead of the unit: setup matches SETUP despite its case
        // and is current, APPLICATION 2.0.0 is below 2.1.0, WEB_SERVER is absent and so needs
        // updating, and HWREV gives the revision.
        List<NameValuePair> versions = new List<NameValuePair> { new NameValuePair("HWREV", "2"), new NameValuePair("setup", "1.0.0"), new NameValuePair("APPLICATION", "2.0.0") };

        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, 0, versions));

        Assert.Equal(new[] { "APPLICATION", "WEB_SERVER" }, Names(contents));
        Assert.Equal(2, firmware.ProductInformation.HardwareRevision);
        // The primary component's current version becomes the firmware version.
        Assert.Equal("2.0.0", firmware.Version);
    }

    [Fact]
    public void UpdateComponentsUpdatesScriptFileSystemAndService()
    {
        UpdatePackageContents contents = Package(Setup + Application + Service);
        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, 0));

        Assert.Equal(UpdateReturnState.Success, firmware.UpdateComponents(contents));

        Assert.Equal("2.1.0\n", File.ReadAllText(unit["/opt/application/version"]));
        // Each updated component is recorded in order with the version it now reports.
        Assert.Equal(new[] { "SETUP=1.0.0", "APPLICATION=2.1.0", "WEB_SERVER=enable" }, File.ReadAllLines(unit["/rw/firmware/info3.gg"]));
        Assert.Equal(new[] { "SETUP,2", "APPLICATION,2", "WEB_SERVER,2" }, File.ReadAllLines(unit["/rw/firmware/updatetime.csv"]));
        // The shares fit a total weight of 6 if SETUP and WEB_SERVER weigh 1 each: 100/6 truncates
        // to 16, 400/6 to 66, and the last takes the remaining 18.
        Assert.Equal(new[] { 16, 66, 18 }, contents.FirmwareComponentList.Select(component => component.Percentage));
        Assert.Equal(100, unit.Percents.Last());
        // The display command logged during the update must carry this exact text and bar.
        Assert.Contains("MvxLcdDemo -i -r 10 -p1 ===== UPDATING ===== -p2 ####----------------", unit.Log);
        Assert.Equal("SolvitraReg -w 0x1EFC 0x00000464", unit.Log.Split('\n').Last(line => line.StartsWith("SolvitraReg -w")));
        // A new device on a freshly read package finds every component at its target version, so
        // nothing is left to do.
        Assert.Equal(UpdateReturnState.UpdateNotRequired, unit.Device(package.Path).Firmware.CanUpdate(Package(Setup + Application + Service), 0));
    }

    [Fact]
    public void RpmComponentIsInstalledAndQueriedOnTheUnit()
    {
        UpdatePackageContents contents = Package("<FileSystem><Name>MONITOR</Name><File>monitor-1.2.3-1.x86_64.rpm</File><Path>p3</Path><VersionCommand>rpm -q --queryformat '%{version}-%{release}\\n' monitor ; echo $?</VersionCommand><Version>1.2.3-1</Version></FileSystem>");
        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, 0));

        Assert.Equal(UpdateReturnState.Success, firmware.UpdateComponents(contents));

        // The rpm is expected to be installed as name, version and release, and MONITOR recorded
        // at 1.2.3-1.
        Assert.Equal("monitor 1.2.3 1 rpm", File.ReadAllText(unit["/var/lib/rpm/installed"]).Trim());
        Assert.Equal("MONITOR=1.2.3-1", File.ReadAllLines(unit["/rw/firmware/info3.gg"]).Single());
    }

    [Fact]
    public void LocalUpdaterOutsideTheMainRootMustRestartToContinue()
    {
        // Made before Package so Package reuses it with this cmdline, whose root is p1 of the
        // package's /dev/mmcblk0 rather than p3, SETUP's path.
        unit = new Unit();
        File.WriteAllText(unit["/proc/cmdline"], "console=ttyS0,115200 root=/dev/mmcblk0p1 rootwait\n");

        UpdatePackageContents contents = Package(Setup);
        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, 0));

        // Read again because the first check pruned the list; only with true as the last argument
        // does the check ask for a restart.
        contents = Package(Setup);
        Assert.Equal(UpdateReturnState.RequiresRestartToContinue, firmware.CanUpdate(contents, 0, null, true));
    }

    [Fact]
    public void ComponentThatNeverReachesItsVersionFailsTheUpdate()
    {
        // setup.sh only writes 1.0.0, so SETUP can never reach 9.9.9.
        UpdatePackageContents contents = Package(Setup.Replace("<Version>1.0.0", "<Version>9.9.9"));
        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, 0));

        Assert.Equal(UpdateReturnState.DeviceCannotBeUpdated, firmware.UpdateComponents(contents));

        // SETUP is expected to be tried three times before the update gives up.
        Assert.Equal(3, unit.Messages.Count(message => message.EndsWith("] Updating \"SETUP\".")));
        Assert.Contains(unit.Messages, message => message.EndsWith("The update of \"SETUP\" failed."));
        Assert.StartsWith("SolvitraReg -w 0x1EFC 0x000008", unit.Log.Split('\n').Last(line => line.StartsWith("SolvitraReg -w")));

        unit = new Unit();
        File.AppendAllText(unit["/var/lib/device/ifconfig"], "wlan0     Link encap:Ethernet  HWaddr 00:11:22:33:44:66\n          inet addr:10.0.0.4  Mask:255.255.255.0\n");
        contents = Package("<Network><Name>wlan0 address</Name><Version>10.0.0.5</Version></Network>" + Setup.Replace("<Version>1.0.0", "<Version>9.9.9"));
        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, 0));
        Assert.Equal(UpdateReturnState.DeviceCannotBeUpdated, firmware.UpdateComponents(contents));
    }

    [Fact]
    public void HardwareVersionOutOfRangeCannotBeUpdated()
    {
        // The package asks for hardware version 2 or higher, above the revision 1 the unit
        // reports.
        UpdatePackageContents contents = Package(Setup, 2);

        Assert.Equal(UpdateReturnState.DeviceCannotBeUpdated, firmware.CanUpdate(contents, 0));
        Assert.Contains(unit.Messages, message => message.Contains(MatroxCommon.GetResourceString("ErrorUnsupported")));

        unit = new Unit();
        // With the HardwareVersion line removed from info1.gg, the revision is expected to come
        // from the hardwareversion file, giving 3, inside the range 2 to 3.
        File.WriteAllLines(unit["/etc/device/info1.gg"], File.ReadAllLines(unit["/etc/device/info1.gg"]).Where(line => !line.StartsWith("HardwareVersion=")));
        File.WriteAllText(unit["/rw/firmware/hardwareversion"], "rev-a\n");
        contents = Package(Setup, 2);
        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, 0));
        Assert.Equal(3, firmware.ProductInformation.HardwareRevision);
    }

    [Fact]
    public void InterruptedUpdateResumesFromTheComponentList()
    {
        UpdatePackageContents contents = Package(Setup + Application + Service);
        // A component list left on the unit replaces the normal check: exactly its entries, in its
        // order, are kept and APPLICATION is dropped.
        File.WriteAllText(unit["/rw/firmware/cl"], "WEB_SERVER\nSETUP\n");

        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, 0));
        Assert.Equal(new[] { "WEB_SERVER", "SETUP" }, Names(contents));
    }

    [Fact]
    public void RequiredComponentIsPulledInAndProductionUpdateSkipsHmc()
    {
        // SETUP requires APPLICATION, which the unit already has at 2.1.0, so APPLICATION is kept
        // only because SETUP needs updating; HMC would need updating but a production update
        // leaves it out.
        UpdatePackageContents contents = Package(Setup.Replace("<Version>", "<Requires>APPLICATION</Requires><Version>") + Application
            + "<Run><Name>HMC</Name><VersionCommand>echo old ; echo $?</VersionCommand><Version>new</Version></Run>");
        Directory.CreateDirectory(unit["/opt/application"]);
        File.WriteAllText(unit["/opt/application/version"], "2.1.0\n");

        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, UpdateParameters.ProductionUpdate));

        Assert.Equal(new[] { "SETUP", "APPLICATION" }, Names(contents));
        Assert.Contains(unit.Messages, message => message.EndsWith("Adding required component \"APPLICATION\" (current version 2.1.0)."));
    }

    [Fact]
    public void DetectionAbortedStopsTheCheck()
    {
        UpdatePackageContents contents = Package(Setup);
        // CanUpdate is expected to clear the flag as it reports the failure.
        firmware.DetectionAborted = true;

        Assert.Equal(UpdateReturnState.ErrorCommunicationFailed, firmware.CanUpdate(contents, 0));
        Assert.False(firmware.DetectionAborted);
    }

    [Fact]
    public void RestartPlanningMovesDeferrableComponentsLastAndSetsTheNextBoot()
    {
        string image = "<FileSystemImage><Name>MAIN_IMAGE</Name><Path>p3</Path><VersionCommand>echo old ; echo $?</VersionCommand><Version>new</Version></FileSystemImage>";
        // With Later, MAIN_IMAGE moves behind SETUP, the result is 1 and no go file is written.
        UpdatePackageContents contents = Package(image.Replace("<Path>", "<Later/><Path>") + Setup);
        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, 0));

        Assert.Equal(1, firmware.ComponentRequiresRestart(contents, true));
        Assert.Equal(new[] { "SETUP", "MAIN_IMAGE" }, Names(contents));
        Assert.Contains(unit.Messages, message => message.EndsWith("Updating \"MAIN_IMAGE\" last."));
        Assert.False(File.Exists(unit["/rw/firmware/go"]));

        // Without Later and with all selected components, the result is 0 and the next boot is
        // prepared: the mm file, a go file pointing at the copied package, 2 in ct and the ordered
        // names in cl.
        contents = Package(image + Setup);
        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, UpdateParameters.UpdateAllSelectedComponents));
        Assert.Equal(0, firmware.ComponentRequiresRestart(contents, true));
        Assert.True(File.Exists(unit["/rw/boot/mm"]));
        Assert.Equal("/rw/firmware/new/\n", File.ReadAllText(unit["/rw/firmware/go"]));
        Assert.Equal("2\n", File.ReadAllText(unit["/rw/firmware/ct"]));
        Assert.Equal("MAIN_IMAGE\nSETUP\n", File.ReadAllText(unit["/rw/firmware/cl"]));
        Assert.True(File.Exists(unit["/rw/firmware/new/update.xml"]));
        Assert.True(File.Exists(unit["/rw/firmware/new/setup.sh"]));

        // With CloudUpdate, sending the restart writes no go file and logs no reboot command.
        File.Delete(unit["/rw/firmware/go"]);
        contents = Package(image + Setup);
        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, UpdateParameters.UpdateAllSelectedComponents | UpdateParameters.CloudUpdate));
        Assert.Equal(0, firmware.ComponentRequiresRestart(contents, true));
        firmware.SendRestartCommand();
        Assert.False(File.Exists(unit["/rw/firmware/go"]));
        Assert.DoesNotContain("reboot ", unit.Log.Split('\n'));

        // Clearing unit makes Package build a fresh one.
        unit = null;
        contents = Package(image.Replace("<Path>", "<Later/><Requires>SETUP</Requires><Path>") + Setup);
        Assert.Equal(UpdateReturnState.Success, firmware.CanUpdate(contents, 0));
        // Runs on another task so a hang fails after 60 seconds instead of blocking; Wait returns
        // false on timeout.
        Assert.True(Task.Run(() => Assert.Equal(0, firmware.ComponentRequiresRestart(contents, true))).Wait(60000));
        // A Later component that requires SETUP keeps its place ahead of it.
        Assert.Equal(new[] { "MAIN_IMAGE", "SETUP" }, Names(contents));
    }
}
