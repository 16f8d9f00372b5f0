/*
 * Tests the board's test-mode check, driven by the mount lines written for the unit. A writable
 * root, an enabled serial console, or a main-partition fstab linked to fstab.rw each make the
 * answer true, including when the main partition has to be mounted just for the check.
 */
using System;
using System.IO;
using Matrox;
using Xunit;

/// <summary>
/// xUnit runs tests of one collection one at a time, which these tests need because they change the
/// console, static switches and the unit's files.
/// </summary>
[Collection("Unit")]
public class BoardTests
{
    static bool TestMode(Unit unit, params string[] mounts)
    {
        // Overwrites the unit's mount table before each check, so every call sees exactly the
        // lines passed to it.
        File.WriteAllLines(unit["/var/lib/device/mounts"], mounts);
        return new ValidateBoard(unit.Device()).IsMeOSInTestMode();
    }

    [Fact]
    public void ReadOnlyRootIsNotInTestModeUntilRemountedOrConsoleEnabled()
    {
        Unit unit = new Unit();
        ValidateBoard board = new ValidateBoard(unit.Device());
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        // Console.Out is process-wide, so it is redirected only around the calls and restored in
        // finally.
        Console.SetOut(output);
        try
        {
            Assert.False(board.IsMeOSInTestMode());
            board.PrintInfo();
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("Main Partition Open: False", output.ToString());
        Assert.Contains("Meos in Test Mode: False", output.ToString());

        Assert.True(TestMode(unit, "/dev/mmcblk0p3 on / type ext4 (rw,relatime)"));
        unit.Run("systemctl enable serial-getty@ttyS0.service");
        // The root is read-only again, yet the enabled serial console keeps the answer true.
        Assert.True(TestMode(unit, "/dev/mmcblk0p3 on / type ext4 (ro,relatime)"));
    }

    [Fact]
    public void RootOnMaintenancePartitionChecksTheMainPartitionFstab()
    {
        Unit unit = new Unit();
        string[] mounts = { "/dev/mmcblk0p1 on / type ext4 (ro,relatime)", "/dev/mmcblk0p3 on /media/main type ext4 (ro,relatime)" };
        unit.Run("mkdir -p /media/main ; mount -o ro /dev/mmcblk0p3 /media/main");

        // With the root on p1, the check reads the fstab of p3 mounted at /media/main; the answer
        // turns true once /etc/fstab links to fstab.rw.
        Assert.False(TestMode(unit, mounts));
        unit.Run("ln -sfn /etc/fstab.rw /etc/fstab");
        Assert.True(TestMode(unit, mounts));
    }

    [Fact]
    public void UnmountedMainPartitionIsMountedForTheCheckAndRemoved()
    {
        Unit unit = new Unit();
        unit.Run("ln -sfn /etc/fstab.rw /etc/fstab");

        Assert.True(TestMode(unit, "/dev/mmcblk0p1 on / type ext4 (ro,relatime)"));
        // p3 was not mounted, so the check mounts it under /tmp and must then unmount it, delete
        // the folder and leave the mount table as it was.
        Assert.Contains("umount /tmp/mmcblk0p3/", unit.Log);
        Assert.False(Directory.Exists(unit["/tmp/mmcblk0p3"]));
        Assert.Equal(new[] { "/dev/mmcblk0p1 on / type ext4 (ro,relatime)" }, File.ReadAllLines(unit["/var/lib/device/mounts"]));
    }
}
