/*
 * Tests the persistent info updater reached through the firmware. They cover reading values from
 * the unit's info files with case-insensitive lookup, keeping component versions in order, and
 * deleting and committing entries. They also cover the OEM and rebrand commits that write info1.gg
 * and info2.gg on both root partitions. The constructor that takes a name-value list and the
 * static CreateInfoFile are tested without a unit.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Matrox;
using Utilities.Device;
using Xunit;

[Collection("Unit")]
public class InfoFileTests
{
    [Fact]
    public void ReadsInfoFilesAndCommitsComponentVersions()
    {
        Unit unit = new Unit();
        // info3.gg holds the component versions, and the order of its lines is kept through the
        // edits below.
        File.WriteAllLines(unit["/rw/firmware/info3.gg"], new[] { "OTHER=5", "APP=1" });
        MatroxSv2Firmware firmware = unit.Device().Firmware;
        DevicePersistentInfoUpdater info = firmware.DevicePersistentInfo;

        Assert.Equal("SN100", info.GetValueFromCombinedPersistentInfo("SerialNumber"));
        // Lookup ignores case, so "app" finds the APP line.
        Assert.Equal("1", info.GetValueFromCombinedPersistentInfo("app"));
        info.SetComponentVersion("app", "2");
        info.SetComponentVersion("Web", "3");
        // Names are stored upper-case; an existing entry is updated in place, and a new one goes
        // to the end.
        Assert.Equal(new[] { "OTHER=5", "APP=2", "WEB=3" }, info.GetComponentVersionList().Select(pair => pair.Name + "=" + pair.Value));
        info.CommitChangesToFile("/dev/mmcblk0");

        Assert.Equal(new[] { "OTHER=5", "APP=2", "WEB=3" }, File.ReadAllLines(unit["/rw/firmware/info3.gg"]));
        // A commit writes the list back to info3.gg and clears the changed flag.
        Assert.False(info.ComponentListChanged);
    }

    [Fact]
    public void AlternateInfoPathIsReadWhenTheDeviceFolderHasNone()
    {
        Unit unit = new Unit();
        File.WriteAllText(unit["/rw/firmware/info2.gg"], "Manufacturer=Alternate\n");
        // With info1.gg gone from /etc/device, values come from the info2.gg under /rw/firmware
        // instead, and a key found in neither file gives null.
        File.Delete(unit["/etc/device/info1.gg"]);

        DevicePersistentInfoUpdater info = unit.Device().Firmware.DevicePersistentInfo;

        Assert.Equal("Alternate", info.GetValueFromCombinedPersistentInfo("Manufacturer"));
        Assert.Null(info.GetValueFromCombinedPersistentInfo("SerialNumber"));
        info.SetComponentVersion("APP", "1");
        // No info3.gg exists here, so the first version set becomes the only entry, upper-cased.
        Assert.Equal("APP", info.GetComponentVersionList().Single().Name);
    }

    [Fact]
    public void DeletedEntryIsNotWrittenBack()
    {
        Unit unit = new Unit();
        File.WriteAllLines(unit["/rw/firmware/info3.gg"], new[] { "Old=1", "KEEP=2" });
        DevicePersistentInfoUpdater info = unit.Device().Firmware.DevicePersistentInfo;

        info.DeleteComponentEntry("old", "/dev/mmcblk0");
        // Deletion matches "old" to "Old" and rewrites the file at once, with no separate commit.
        Assert.Equal(new[] { "KEEP=2" }, File.ReadAllLines(unit["/rw/firmware/info3.gg"]));
        info.SetComponentVersion("NEW", "3");
        info.CommitChangesToFile("/dev/mmcblk0");

        // The lines are sorted before comparing, so only the content of the committed file is
        // checked, not its order.
        Assert.Equal(new[] { "KEEP=2", "NEW=3" }, File.ReadAllLines(unit["/rw/firmware/info3.gg"]).OrderBy(line => line));
    }

    [Fact]
    public void OemCommitCopiesInfo1AndWritesInfo2OnBothPartitions()
    {
        Unit unit = new Unit();
        MatroxSv2Firmware firmware = unit.Device().Firmware;
        firmware.ProductInformation.SubsysID = "AB12";
        firmware.ProductInformation.OriginalProductInformation.Manufacturer = "Maker";
        firmware.ProductInformation.OemProductInformation.Manufacturer = "Oem Inc";
        firmware.ProductInformation.OemProductInformation.ModelList.Add("Oem Model");
        firmware.DevicePersistentInfo.ComponentListChanged = true;

        firmware.DevicePersistentInfo.CommitChangesToFile("/dev/mmcblk0");

        Assert.Equal(File.ReadAllText(unit["/etc/device/info1.gg"]), File.ReadAllText(unit["/var/lib/device/p1/etc/device/info1.gg"]));
        // info2.gg takes its product name, manufacturer and model description from the OEM
        // branding, not from the original branding set above.
        string[] info2 = { "PRODUCTNAME=Oem Model", "MANUFACTURER=Oem Inc", "MODELDESCRIPTION=Oem Model" };
        Assert.Equal(info2, File.ReadAllLines(unit["/etc/device/info2.gg"]));
        Assert.Equal(info2, File.ReadAllLines(unit["/var/lib/device/p1/etc/device/info2.gg"]));
        // After the commit, the info1.gg under /rw/firmware is a symbolic link to the copy in
        // /etc/device.
        Assert.EndsWith(" -> /etc/device/info1.gg", unit.Run("ls -l /rw/firmware/info1.gg").First());
    }

    [Fact]
    public void RebrandCommitRegeneratesInfo1KeepingTheKey()
    {
        Unit unit = new Unit();
        File.AppendAllText(unit["/etc/device/info1.gg"], "HDCPKEY=secret\n");
        MatroxSv2Firmware firmware = unit.Device().Firmware;
        ProductInformation product = firmware.ProductInformation;
        product.ProductIdentifier = "SV2-RX";
        product.SerialNumber = "SN100";
        product.HardwareRevision = 2;
        product.OriginalProductInformation.Manufacturer = "Maker";
        firmware.DevicePersistentInfo.ComponentListChanged = true;
        try
        {
            // Rebrand is static, so it is reset in finally to keep it from leaking into later
            // tests.
            MatroxSv2Firmware.Rebrand = true;
            firmware.DevicePersistentInfo.CommitChangesToFile("/dev/mmcblk0");
        }
        finally
        {
            MatroxSv2Firmware.Rebrand = false;
        }

        List<string> expected = DevicePersistentInfoUpdater.CreateInfoFile(product);
        expected.Add("HDCPKEY=secret");
        // The regenerated file is CreateInfoFile's lines for the product followed by the key line
        // kept from the old file. It is written on both partitions and left read-only for
        // everyone.
        Assert.Equal(expected, File.ReadAllLines(unit["/etc/device/info1.gg"]));
        Assert.Equal(expected, File.ReadAllLines(unit["/var/lib/device/p1/etc/device/info1.gg"]));
        Assert.StartsWith("-r--r--r--", unit.Run("ls -l /etc/device/info1.gg").First());
    }

    [Fact]
    public void NameValueListRecordsAnswerInAnyCase()
    {
        // HardwareVersion answers lookups in any case, yet it is left out of the component list,
        // which holds only APP, upper-cased.
        DevicePersistentInfoUpdater info = new DevicePersistentInfoUpdater(new List<NameValuePair> { new NameValuePair("HardwareVersion", "3"), new NameValuePair("App", "1") });

        Assert.Equal("3", info.GetValueFromCombinedPersistentInfo("HARDWAREVERSION"));
        Assert.Equal("APP", info.GetComponentVersionList().Single().Name);
    }

    [Fact]
    public void CreateInfoFileStopsWhereTheProductHasNoOriginalInformation()
    {
        ProductInformation product = new ProductInformation { ProductIdentifier = "SV2-TX", SKU = "S1", HardwareRevision = 1, SerialNumber = "SN1", PcbNumber = "Y1", SubsysID = "AB12" };
        product.OriginalProductInformation.ModelList.Add("AB12::Model A");
        product.OriginalProductInformation.EthernetPortPriority = "eth1";

        // The model entry's "AB12::" prefix, equal to SubsysID, is dropped, leaving "Model A" at
        // index 9; EthernetPortPriority is the last line.
        Assert.Equal("ModelDescription=Model A", DevicePersistentInfoUpdater.CreateInfoFile(product)[9]);
        Assert.Equal("EthernetPortPriority=eth1", DevicePersistentInfoUpdater.CreateInfoFile(product).Last());
        product.OriginalProductInformation = null;
        // Without original branding, the file stops after its first six lines.
        Assert.Equal(6, DevicePersistentInfoUpdater.CreateInfoFile(product).Count);
    }
}
