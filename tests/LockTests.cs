/*
 * Tests the address lock on the unit. They cover the lock file at /rw/lock, taking over a lock
 * held by another address with a warning, and expiry of stale or future-dated locks when read.
 * They also cover the static TakeOverLock and IgnoreLock switches, which change both checks.
 */
using System;
using System.IO;
using System.Linq;
using Matrox;
using Xunit;

[Collection("Unit")]
public class LockTests
{
    [Fact]
    public void LockTakeOverAndUnlock()
    {
        Unit unit = new Unit();
        File.WriteAllText(unit["/rw/firmware/cl"], "APP\n");
        File.WriteAllText(unit["/rw/firmware/ct"], "1\n");
        MatroxSv2Firmware firmware = unit.Device().Firmware;

        // Taking the lock also deletes the cl and ct files under /rw/firmware.
        Assert.True(firmware.Lock("10.0.0.5"));
        Assert.Equal("10.0.0.5", firmware.GetLockAddress());
        Assert.False(File.Exists(unit["/rw/firmware/cl"]) || File.Exists(unit["/rw/firmware/ct"]));
        // IsLocked is true only for an address other than the holder's.
        Assert.False(firmware.IsLocked("10.0.0.5"));
        Assert.True(firmware.IsLocked("10.0.0.6"));

        // Another address takes the lock over rather than being refused, and a warning message is
        // reported.
        Assert.True(firmware.Lock("10.0.0.6"));
        Assert.EndsWith(MatroxCommon.GetResourceString("ErrorLocalUpdaterOverwritingLockFile"), unit.Messages.Single());
        Assert.Equal("10.0.0.6\n", File.ReadAllText(unit["/rw/lock"]));
        // Each successful lock adds a line to locks.log, which makes two lines here.
        Assert.Equal(2, File.ReadAllLines(unit["/rw/firmware/locks.log"]).Length);

        firmware.Unlock();
        Assert.False(File.Exists(unit["/rw/lock"]));
        Assert.False(firmware.IsLocked("10.0.0.6"));
    }

    [Fact]
    public void OldAndFutureLocksAreRemovedWhenRead()
    {
        Unit unit = new Unit();
        MatroxSv2Firmware firmware = unit.Device().Firmware;

        // Trace: at 59 minutes old the lock still holds. At 61 minutes old, and when dated 10
        // minutes ahead, reading the lock deletes the file and reports it free.
        foreach (TimeSpan age in new[] { TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(61), TimeSpan.FromMinutes(-10) })
        {
            firmware.Lock("10.0.0.5");
            File.SetLastWriteTime(unit["/rw/lock"], DateTime.Now - age);
            Assert.Equal(age.TotalMinutes == 59, firmware.IsLocked("10.0.0.6"));
            Assert.Equal(age.TotalMinutes == 59, File.Exists(unit["/rw/lock"]));
        }
    }

    [Fact]
    public void TakeOverLockAndIgnoreLock()
    {
        Unit unit = new Unit();
        MatroxSv2Firmware firmware = unit.Device().Firmware;
        firmware.Lock("10.0.0.5");
        try
        {
            MatroxSv2Firmware.TakeOverLock = true;
            // With TakeOverLock set, another holder never blocks, and the takeover reports no
            // message.
            Assert.False(firmware.IsLocked("10.0.0.6"));
            Assert.True(firmware.Lock("10.0.0.6"));
            Assert.Empty(unit.Messages);
            Assert.Equal("10.0.0.6\n", File.ReadAllText(unit["/rw/lock"]));
            MatroxSv2Firmware.TakeOverLock = false;

            MatroxSv2Firmware.IgnoreLock = true;
            // With IgnoreLock set, Lock returns false while a lock file exists and Unlock leaves
            // that file alone. With no file present, Lock succeeds without writing one.
            Assert.False(firmware.Lock("10.0.0.7"));
            firmware.Unlock();
            Assert.Equal("10.0.0.6\n", File.ReadAllText(unit["/rw/lock"]));
            File.Delete(unit["/rw/lock"]);
            Assert.True(firmware.Lock("10.0.0.7"));
            Assert.False(File.Exists(unit["/rw/lock"]));
        }
        finally
        {
            // Both switches are static, so finally resets them whatever the asserts do.
            MatroxSv2Firmware.TakeOverLock = false;
            MatroxSv2Firmware.IgnoreLock = false;
        }
    }
}
