/*
 * Checks the component rules that need no unit: how a version list and its condition decide a
 * match, how a target identifier is compared with a product, how a model is picked from a list,
 * how prototype trees are searched and how a package is copied. The last class changes the
 * process's current directory, so it joins the Unit collection, whose tests xUnit runs one after
 * another.
 */
using System.Collections.Generic;
using System.IO;
using Matrox;
using Xunit;
using static Matrox.MatroxSv2FirmwareComponents;

public class RuleTests
{
    /// <summary>
    /// Builds a bare component whose versions are appended in the order given; with no versions the
    /// list stays empty.
    /// </summary>
    static FirmwareComponent Component(UpdateToCondition condition, params string[] versions)
    {
        FirmwareComponent component = new FirmwareComponent();
        component.RequiresUpdateCondition = condition;
        component.VersionList.AddRange(versions);
        return component;
    }

    [Fact]
    public void EqualsMatchesAnyListedVersion()
    {
        // Equals passes when the version equals any entry: 1.1 is the second entry, 1.2 is none,
        // and a blank string matches nothing.
        FirmwareComponent component = Component(UpdateToCondition.Equals, "1.0", "1.1");
        Assert.True(ComponentVersionMatch(component, "1.1"));
        Assert.False(ComponentVersionMatch(component, "1.2"));
        Assert.False(ComponentVersionMatch(component, " "));
    }

    [Fact]
    public void DoesNotEqualNeedsEveryListedVersionToDiffer()
    {
        // DoesNotEqual passes only when the version differs from every entry, so 5.4.1 is rejected
        // because it equals the second.
        FirmwareComponent component = Component(UpdateToCondition.DoesNotEqual, "5.4.0", "5.4.1");
        Assert.True(ComponentVersionMatch(component, "5.3.9"));
        Assert.False(ComponentVersionMatch(component, "5.4.1"));
    }

    [Fact]
    public void EqualOrGreaterComparesDashedVersionsPartByPart()
    {
        // Parts split on dots or dashes are compared as numbers: 1-2-3 equals 1.2.3, 1-10 reaches
        // 1.9 because 10 is above 9, and 1.2 falls short of 1.2.1. With a list, 1.6 passes through
        // 1.5 though it is short of 2.0.
        Assert.True(VersionMatchesCondition("1-2-3", "1.2.3", UpdateToCondition.EqualOrGreaterVersion));
        Assert.True(VersionMatchesCondition("1.9", "1-10", UpdateToCondition.EqualOrGreaterVersion));
        Assert.False(VersionMatchesCondition("1.2.1", "1.2", UpdateToCondition.EqualOrGreaterVersion));
        Assert.True(ComponentVersionMatch(Component(UpdateToCondition.EqualOrGreaterVersion, "2.0", "1.5"), "1.6"));
    }

    [Fact]
    public void TargetingByPcbPrefixSubsystemAndSerial()
    {
        // An empty identifier targets any product; otherwise it must be a prefix of the PCB number
        // (Y732 fits Y7321-01, Y7322- does not), a PCB:subsystem pair with the subsystem compared
        // without case, or the exact serial number.
        ProductInformation product = new ProductInformation { PcbNumber = "Y7321-01", SubsysID = "AB12", SerialNumber = "SN100" };
        FirmwareComponent component = new FirmwareComponent();

        Assert.True(IsComponentTargetedMatch(component, product));
        component.TargetDeviceIdentifier = "Y732";
        Assert.True(IsComponentTargetedMatch(component, product));
        component.TargetDeviceIdentifier = "Y7322-";
        Assert.False(IsComponentTargetedMatch(component, product));
        component.TargetDeviceIdentifier = "Y7321:ab12";
        Assert.True(IsComponentTargetedMatch(component, product));
        component.TargetDeviceIdentifier = "Y7321:CD34";
        Assert.False(IsComponentTargetedMatch(component, product));
        component.TargetDeviceIdentifier = "SN100";
        Assert.True(IsComponentTargetedMatch(component, product));
        component.TargetDeviceIdentifier = "SN101";
        Assert.False(IsComponentTargetedMatch(component, product));
    }

    [Fact]
    public void GetModelFromListPicksBySubsystem()
    {
        // A one-entry list yields its model whatever the subsystem, even one naming another; with
        // several entries the part before :: selects without regard to case, and no match gives
        // the default.
        Assert.Equal("Solo", GetModelFromList(new List<string> { "Solo" }, "AB12", "Default"));
        Assert.Equal("One", GetModelFromList(new List<string> { "ab12::One" }, "CD34", "Default"));
        Assert.Equal("Two", GetModelFromList(new List<string> { "AB12::One", "CD34::Two" }, "cd34", "Default"));
        Assert.Equal("Default", GetModelFromList(new List<string> { "AB12::One", "CD34::Two" }, "EF56", "Default"));
    }

    [Fact]
    public void ComponentContainsChildRecursiveSearchesPrototypes()
    {
        // ARP-3 is found through the grandchild ARP two levels down, so the -3 suffix does not
        // stop the match.
        FirmwareComponent grandChild = new FirmwareComponent { Name = "ARP" };
        FirmwareComponent child = new FirmwareComponent { Name = "TX" };
        child.ChildPrototypeList.Add(grandChild);
        FirmwareComponent parent = new FirmwareComponent { Name = "HUB" };
        parent.ChildPrototypeList.Add(child);

        Assert.True(ComponentContainsChildRecursive(parent, "ARP-3"));
        Assert.False(ComponentContainsChildRecursive(parent, "RX-1"));
    }

    [Fact]
    public void CopyMakesComponentsOfTheSameKindWithTheirOwnVersions()
    {
        // The copy must keep each component's concrete type and fields but have its own lists, so
        // editing its first version or clearing its services leaves the source untouched.
        UpdatePackageContents package = new UpdatePackageContents { FileName = "pkg.xml", DevicePath = "/dev/mmcblk0", NewServiceStack = true };
        ScriptComponent script = new ScriptComponent { Name = "RUN", Command = "run", VersionCommand = "version" };
        script.VersionList.Add("1");
        ServiceComponent service = new ServiceComponent { Name = "SVC" };
        service.ServiceNameList.Add("sshd");
        package.FirmwareComponentList.Add(script);
        package.FirmwareComponentList.Add(service);
        package.ServicesToStopBeforeUpdate.Add("web");

        UpdatePackageContents copy = MatroxSv2FirmwareComponents.Copy(package);
        copy.FirmwareComponentList[0].VersionList[0] = "2";
        copy.ServicesToStopBeforeUpdate.Clear();

        ScriptComponent copiedScript = Assert.IsType<ScriptComponent>(copy.FirmwareComponentList[0]);
        Assert.Equal("run", copiedScript.Command);
        Assert.Equal("version", copiedScript.VersionCommand);
        Assert.Equal("sshd", Assert.IsType<ServiceComponent>(copy.FirmwareComponentList[1]).ServiceNameList[0]);
        Assert.Equal(copy.FirmwareComponentList, copy.CompleteFirmwareComponentList);
        Assert.Equal("1", script.VersionList[0]);
        Assert.Single(package.ServicesToStopBeforeUpdate);
        Assert.Equal("/dev/mmcblk0", copy.DevicePath);
        Assert.True(copy.NewServiceStack);
    }
}

[Collection("Unit")]
public class OemFileTests
{
    [Fact]
    public void CheckOEMFileListsPackagesWithoutOne()
    {
        // CheckOEMFile reads the current directory and returns the xml packages lacking a matching
        // .oem file; once no .oem file is left, it returns nothing rather than every package.
        PackageFolder folder = new PackageFolder();
        folder.Write("a.xml", "<a/>");
        folder.Write("b.xml", "<b/>");
        folder.Write("a.xml.oem", "<oem/>");
        string currentDirectory = Directory.GetCurrentDirectory();
        try
        {
            // The current directory is process-wide, so finally restores it even when an assertion
            // throws.
            Directory.SetCurrentDirectory(folder.Path);
            Assert.Equal(new[] { "b.xml" }, MatroxSv2FirmwareComponents.CheckOEMFile());
            File.Delete("a.xml.oem");
            Assert.Empty(MatroxSv2FirmwareComponents.CheckOEMFile());
        }
        finally
        {
            Directory.SetCurrentDirectory(currentDirectory);
        }
    }
}
