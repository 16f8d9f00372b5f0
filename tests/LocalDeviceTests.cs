/*
 * Tests the local device on the unit: copying tools out of the package, taking over and releasing
 * the lock as "local", and running a command with heavy error output. They also check that a
 * failure to write the extra-logging log reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Matrox;
using Xunit;

[Collection("Unit")]
public class LocalDeviceTests
{
    [Fact]
    public void LocalDeviceRunsOnTheUnitCopiesToolsAndLocksAsLocal()
    {
        PackageFolder package = new PackageFolder();
        package.Write("newtool", "#!/bin/sh\necho new tool\n");
        package.TarGz("Tools.tar.gz", string.Empty, "newtool");
        // The background zip holds an image and a text file; only the image is expected to land in
        // /tmp/tools.
        using (ZipArchive zip = ZipFile.Open(package.Path + "FirmwareUpdaterbackground.zip", ZipArchiveMode.Create))
        {
            zip.CreateEntry("FirmwareUpdaterbackground.png");
            zip.CreateEntry("readme.txt");
        }
        Unit unit = new Unit(package.Path);
        File.WriteAllText(unit["/rw/firmware/cl"], "APP\n");
        // A lock held by another address and a cl file both exist before the device takes the
        // lock.
        File.WriteAllText(unit["/rw/lock"], "10.0.0.5\n");
        MatroxSv2LocalDevice device = unit.Device(package.Path);
        // Removed first so that the log checked below holds only what these calls write.
        File.Delete("localhost.log");
        try
        {
            MatroxSv2LocalDevice.ExtraLogging = true;
            device.CopyTools();
            // CopyTools runs twice, and the checks below must still hold after the repeat.
            device.CopyTools();
        }
        finally
        {
            MatroxSv2LocalDevice.ExtraLogging = false;
        }

        Assert.Equal("new tool", unit.Run("/tmp/tools/newtool").Single());
        Assert.True(File.Exists(unit["/tmp/tools/FirmwareUpdaterbackground.png"]));
        Assert.False(File.Exists(unit["/tmp/tools/readme.txt"]));
        // With ExtraLogging on, the commands that are run are written to localhost.log in the
        // working directory, after a "Commands:" line.
        Assert.Contains("Commands:\nmkdir -p /tmp/tools", File.ReadAllText("localhost.log"));
        File.Delete("localhost.log");

        Assert.True(device.Lock());
        Assert.Equal("local\n", File.ReadAllText(unit["/rw/lock"]));
        // Unlike the address lock in LockTests, taking the lock here leaves the cl file in place.
        Assert.True(File.Exists(unit["/rw/firmware/cl"]));
        Assert.EndsWith(MatroxCommon.GetResourceString("ErrorLocalUpdaterOverwritingLockFile"), unit.Messages.Single());
        device.Unlock();
        Assert.False(File.Exists(unit["/rw/lock"]));

        // printf pads 0 to 200000 characters on stderr; the command must still finish within 60
        // seconds and return only its stdout line.
        Task<List<string>> muchErrorOutput = Task.Run(() => unit.Run("printf '%0200000d' 0 >&2 ; echo done"));
        Assert.True(muchErrorOutput.Wait(60000));
        Assert.Equal("done", muchErrorOutput.Result.Single());

        // A directory named localhost.log makes writing the log fail, and the error must reach the
        // caller both on the test thread and on a pool thread.
        Directory.CreateDirectory("localhost.log");
        try
        {
            MatroxSv2LocalDevice.ExtraLogging = true;
            Assert.Throws<UnauthorizedAccessException>(() => unit.Run("true"));
            Assert.True(Task.Run(() => Assert.Throws<UnauthorizedAccessException>(() => unit.Run("true"))).Wait(60000));
        }
        finally
        {
            MatroxSv2LocalDevice.ExtraLogging = false;
            Directory.Delete("localhost.log");
        }
    }
}
