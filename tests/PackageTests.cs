/*
 * Tests reading update packages from a folder. They cover the signed contents XML with its
 * component kinds, child prototypes, version placeholders and OEM overlay. They also cover the
 * errors for a missing, unsigned, malformed or file-less package, file validation by size and
 * hash, and the list and total size of the files a package needs. Each test builds its own
 * temporary package folder, and the helpers build one-component packages whose files differ in
 * just one way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Matrox;
using Xunit;
using static Matrox.MatroxSv2FirmwareComponents;

[Collection("Unit")]
public class PackageTests
{
    /// <summary>
    /// Single fails unless the folder yields exactly one package.
    /// </summary>
    static UpdatePackageContents ReadOne(PackageFolder folder)
    {
        return new MatroxSv2FirmwareComponents().ReadContentsFile(folder.Path).Single();
    }

    [Fact]
    public void ReadContentsFileReadsEveryKindOfComponent()
    {
        PackageFolder folder = new PackageFolder();
        folder.Write("app.tar.gz", "application");
        folder.Write("edid.bin", "edid data");
        folder.Write("cert.pem", "issuer=/CN=root\nsubject=/CN=unit-42\n");
        folder.Write("OEM_VERSION_SUFFIX", "-oem\n");
        // Tools.tar.gz is 5 bytes, and its MD5 matches the declared SupportFile entry.
        folder.Write("Tools.tar.gz", "tools");
        // A 2x1 image with one red and one blue pixel; the LOGO component names logo.ppm, which
        // the reader is expected to produce from it.
        using (Bitmap picture = new Bitmap(2, 1))
        {
            picture.SetPixel(0, 0, Color.FromArgb(255, 0, 0));
            picture.SetPixel(1, 0, Color.FromArgb(0, 0, 200));
            picture.Save(folder.Path + "logo.png", ImageFormat.Png);
        }
        folder.WriteSigned("pkg", @"<Contents>
  <ProductIdentifier>SV2</ProductIdentifier>
  <UpnpIdentifier>sv2-tx</UpnpIdentifier>
  <Manufacturer>Maker</Manufacturer>
  <Model>1234::Model A</Model>
  <MaximumHardwareVersion>5</MaximumHardwareVersion>
  <MinimumHardwareVersion>1</MinimumHardwareVersion>
  <DevicePath>/dev/mmcblk0</DevicePath>
  <SupportFile><File>Tools.tar.gz</File><Size>5</Size><MD5>" + PackageFolder.Md5("tools") + @"</MD5></SupportFile>
  <Run><Name>ARP</Name><Prototype>echo 1 ; echo 0</Prototype><VersionCommand>cat /v%index%</VersionCommand><Command>run %index%</Command><Version>1</Version></Run>
  <FileSystem><Name>APP</Name><PrimaryComponent/><File>app.tar.gz</File><Version>%filemd5%</Version><Path>p3</Path><Child>ARP</Child></FileSystem>
  <FileSystemImage><Name>IMAGE</Name><File>app.tar.gz</File><MD5>abc</MD5><ExtractedSize>10</ExtractedSize><Version>2.0</Version></FileSystemImage>
  <Run><Name>EDID_PANEL</Name><File>edid.bin</File><Command>write %source%edid.bin now</Command><Version>0</Version></Run>
  <Partition><Name>PART</Name><Path>p4</Path><Version>+100</Version></Partition>
  <Network><Name>eth0 address</Name><Version>127.0.0.2</Version></Network>
  <Service><Name>SSH</Name><ServiceName>sshd</ServiceName><Version>enable</Version><Weight>3</Weight></Service>
  <Run><Name>OEM_VERSION_SUFFIX</Name><Version>%filecontents%</Version></Run>
  <FileSystem><Name>CERT</Name><File>cert.pem</File><Version>%fileidentity%</Version></FileSystem>
  <FileSystem><Name>LOGO</Name><File>logo.ppm</File><Version>1</Version></FileSystem>
  <Service><Name>NTP</Name><ServiceName>ntpd</ServiceName></Service>
</Contents>");
        // The overlay's identifier ends in -tx like the package's, so the overlay applies.
        folder.Write("pkg.xml.oem", "<Oem><UpnpIdentifier>OEM-tx</UpnpIdentifier><Manufacturer>Oem Inc</Manufacturer><ManufacturerUrl>http://oem.invalid</ManufacturerUrl><Model>Oem Model</Model></Oem>");

        UpdatePackageContents package = ReadOne(folder);

        Assert.Equal("pkg.xml", package.FileName);
        Assert.Equal("/dev/mmcblk0", package.DevicePath);
        Assert.Equal(5, package.MaximumHardwareVersion);
        Assert.Equal("Tools.tar.gz", package.SupportFileList.Single().Name);
        // ToDictionary throws on duplicate keys, so this also checks that component names are
        // unique.
        Dictionary<string, FirmwareComponent> components = package.FirmwareComponentList.ToDictionary(c => c.Name);
        // ARP carries a Prototype, so it is not a component itself but appears as APP's child.
        Assert.False(components.ContainsKey("ARP"));
        Assert.Equal("ARP", components["APP"].ChildPrototypeList.Single().Name);
        Assert.IsType<FileSystemComponent>(components["APP"]);
        Assert.IsType<FileSystemImageComponent>(components["IMAGE"]);
        Assert.IsType<ScriptComponent>(components["EDID_PANEL"]);
        Assert.IsType<PartitionInformation>(components["PART"]);
        Assert.IsType<NetworkAddress>(components["eth0 address"]);
        Assert.Equal("sshd", ((ServiceComponent)components["SSH"]).ServiceNameList.Single());
        Assert.Equal(3, components["SSH"].Weight);
        // NTP has no Version element, so its version list is empty; PART has no Weight element and
        // gets 1.
        Assert.Empty(components["NTP"].VersionList);
        Assert.Equal(1, components["PART"].Weight);
        // %filemd5% becomes the lower-case hex MD5 of app.tar.gz; the package version is the
        // primary component's version followed by the contents of OEM_VERSION_SUFFIX.
        Assert.Equal(PackageFolder.Md5("application"), components["APP"].VersionList[0]);
        Assert.Equal(PackageFolder.Md5("application") + "-oem", package.Version);
        // Size is the file's length: "application" is 11 bytes.
        Assert.Equal(11, components["APP"].Size);
        Assert.Equal(Importance.Primary, components["APP"].ComponentImportance);
        // For EDID_PANEL, the MD5 of edid.bin replaces the declared 0. %fileidentity% yields the
        // subject CN of cert.pem, "unit-42", and %filecontents% yields the file's text without its
        // newline.
        Assert.Equal(PackageFolder.Md5("edid data"), components["EDID_PANEL"].VersionList[0]);
        Assert.Equal("unit-42", components["CERT"].VersionList[0]);
        Assert.Equal("-oem", components["OEM_VERSION_SUFFIX"].VersionList[0]);
        // The overlay's values win and its identifier is lower-cased, while the original branding
        // is kept apart in OriginalProductInformation.
        Assert.Equal("oem-tx", package.UpnpIdentifier);
        Assert.Equal("Oem Inc", package.Manufacturer);
        Assert.Equal("Oem Model", package.ModelList.Single());
        Assert.Equal("Maker", package.OriginalProductInformation.Manufacturer);
        // logo.ppm is written as a plain PPM: the magic P3, a comment, width and height, the
        // maximum 255, then each pixel's red, green and blue values on one line.
        Assert.Equal(new[] { "P3", "#Created by FirmwareUpdater", "2 1", "255", "255 0 0 0 0 200 " }, File.ReadAllLines(folder.Path + "logo.ppm"));
        Assert.Equal(package.FirmwareComponentList, package.CompleteFirmwareComponentList);
    }

    [Fact]
    public void ReadContentsFileErrors()
    {
        PackageFolder empty = new PackageFolder();
        // A folder with no contents file throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => new MatroxSv2FirmwareComponents().ReadContentsFile(empty.Path));

        PackageFolder unsigned = new PackageFolder();
        unsigned.Write("pkg.xml", "<Contents><Run><Name>A</Name><Version>1</Version></Run></Contents>");
        // An XML without its .sig beside it is skipped, leaving an empty list.
        Assert.Empty(new MatroxSv2FirmwareComponents().ReadContentsFile(unsigned.Path));

        PackageFolder malformed = new PackageFolder();
        malformed.WriteSigned("bad", "<Contents><Run>");
        XmlParseException exception = Assert.Throws<XmlParseException>(() => new MatroxSv2FirmwareComponents().ReadContentsFile(malformed.Path));
        // The exception names the full path of the file that failed to parse.
        Assert.Equal(malformed.Path + "bad.xml", exception.SourceFile);

        PackageFolder noComponentLeft = new PackageFolder();
        noComponentLeft.WriteSigned("pkg", "<Contents><Run><Name>A</Name><File>missing.bin</File><Version>1</Version></Run></Contents>");
        // A component whose file is absent is dropped, yet the package itself is still returned.
        Assert.Empty(ReadOne(noComponentLeft).FirmwareComponentList);
    }

    [Fact]
    public void OemOverlayForAnotherPairIsRejected()
    {
        PackageFolder folder = new PackageFolder();
        folder.WriteSigned("pkg", "<Contents><ProductIdentifier>SV2</ProductIdentifier><UpnpIdentifier>sv2-tx</UpnpIdentifier><Manufacturer>Maker</Manufacturer><Run><Name>A</Name><Version>1</Version></Run></Contents>");
        // The overlay's -rx against the package's -tx marks another pair, so the overlay is
        // ignored and the original values stay.
        folder.Write("pkg.xml.oem", "<Oem><UpnpIdentifier>oem-rx</UpnpIdentifier><Manufacturer>Oem Inc</Manufacturer><ManufacturerUrl>http://oem.invalid</ManufacturerUrl><Model>Oem Model</Model></Oem>");

        UpdatePackageContents package = ReadOne(folder);

        Assert.Equal("sv2-tx", package.UpnpIdentifier);
        Assert.Equal("Maker", package.Manufacturer);
        Assert.Null(package.OemProductInformation.Manufacturer);
    }

    static string ValidationPackage(string file, string supportFile, long size, string hashElement)
    {
        // The support file is declared as 4 bytes with the MD5 of "tool"; the component omits its
        // MD5 element when the file name starts with "sha-only".
        return "<Contents><SupportFile><File>" + supportFile + "</File><Size>4</Size><MD5>" + PackageFolder.Md5("tool") + "</MD5></SupportFile>"
            + "<FileSystem><Name>A</Name><File>" + file + "</File><Size>" + size + "</Size>" + (file.StartsWith("sha-only") ? string.Empty : "<MD5>x</MD5>") + hashElement + "<Version>1</Version></FileSystem></Contents>";
    }

    [Fact]
    public void ValidateComponentsChecksSizesAndHashes()
    {
        PackageFolder folder = new PackageFolder();
        folder.Write("valid-tool", "tool");
        folder.Write("valid.bin", "content");
        folder.WriteSigned("pkg", ValidationPackage("valid.bin", "valid-tool", 7, "<MD5>" + PackageFolder.Md5("content") + "</MD5>"));
        List<string> messages = new List<string>();
        MatroxSv2FirmwareComponents reader = new MatroxSv2FirmwareComponents();

        // Every size and hash matches, so validation passes without reporting a single message.
        Assert.True(reader.ValidateComponents(folder.Path, ReadOne(folder), (percent, message) => messages.Add(message)));
        Assert.Empty(messages);
    }

    static bool Validate(string file, string supportFile, long size, string hashElement, List<string> messages)
    {
        PackageFolder folder = new PackageFolder();
        // A name starting with "missing" leaves the file unwritten; any other file holds
        // "content", which is 7 bytes.
        if (!file.StartsWith("missing"))
        {
            folder.Write(file, "content");
        }
        // A support file name starting with "bad" gets "tool!", which is 5 bytes against the
        // declared 4.
        folder.Write(supportFile, supportFile.StartsWith("bad") ? "tool!" : "tool");
        folder.WriteSigned("pkg", ValidationPackage(file, supportFile, size, hashElement));
        return new MatroxSv2FirmwareComponents().ValidateComponents(folder.Path, ReadOne(folder), (percent, message) => messages.Add(message));
    }

    [Fact]
    public void ValidateComponentsReportsEachMismatch()
    {
        List<string> messages = new List<string>();

        // Trace: "content" is 7 bytes, so a declared size of 8 fails and the message gives the
        // actual size 7. A SHA256 of 0000 fails whether or not an MD5 element is present, and each
        // failing package adds exactly one message.
        Assert.False(Validate("size.bin", "mismatch-tool", 8, string.Empty, messages));
        Assert.False(Validate("sha.bin", "mismatch-tool", 7, "<SHA256>0000</SHA256>", messages));
        Assert.False(Validate("sha-only.bin", "mismatch-tool", 7, "<SHA256>0000</SHA256>", messages));
        Assert.False(Validate("missing.bin", "mismatch-tool", 7, string.Empty, messages));
        Assert.False(Validate("other.bin", "bad-tool", 7, string.Empty, messages));

        // SHA256 messages are compared only up to the first '=', so the hash they print is not
        // checked.
        Assert.Equal(new[] { "Size does not match for file: size.bin size=7", "SHA256 sum does not match for file: sha.bin Hash=", "SHA256 sum does not match for file: sha-only.bin Hash=", "Cannot find file: missing.bin", "Size does not match for file: bad-tool size=5" },
            messages.Select(m => m.StartsWith("SHA256") ? m.Substring(0, m.IndexOf('=') + 1) : m));
    }

    [Fact]
    public void GetRequiredFilesListCountsComponentChildAndSharedFilesOnce()
    {
        PackageFolder folder = new PackageFolder();
        folder.Write("arp1.bin", "12");
        folder.Write("arp2.bin", "345");
        folder.Write("a.bin", "aaaa");
        folder.Write("b.bin", "bbbbbbb");
        folder.Write("licence.dat", "licence");
        folder.WriteSigned("pkg", "<Contents><SupportFile><File>Tools.tar.gz</File><Size>100</Size><MD5>x</MD5></SupportFile>"
            + "<Run><Name>ARP</Name><Prototype>echo 0</Prototype><File>arp%index%.bin</File><VersionCommand>v</VersionCommand><Version>1</Version></Run>"
            + "<FileSystem><Name>A</Name><File>a.bin</File><Version>1</Version><Child>ARP</Child></FileSystem>"
            + "<FileSystem><Name>B</Name><File>b.bin</File><Version>1</Version></FileSystem>"
            + "<FileSystem><Name>C</Name><File>a.bin</File><Version>1</Version></FileSystem>"
            + "<Run><Name>licence.dat</Name><FileRequired/><Version>1</Version></Run></Contents>");
        // ARP is a prototype, so the list is A, B, C and licence.dat, and RemoveAt(1) below drops
        // B.
        UpdatePackageContents package = ReadOne(folder);
        package.FirmwareComponentList.RemoveAt(1);
        // a.bin, shared by A and C, is listed once, and ARP's child files are arp1.bin and
        // arp2.bin. The FileRequired component adds its own name, and b.bin appears only when all
        // components are asked for.
        string[] selected = { "pkg.xml", "pkg.xml.sig", "Tools.tar.gz", "a.bin", "arp1.bin", "arp2.bin", "licence.dat" };
        string[] all = { "pkg.xml", "pkg.xml.sig", "Tools.tar.gz", "a.bin", "arp1.bin", "arp2.bin", "b.bin", "licence.dat" };
        long totalFileSize;
        string currentDirectory = Directory.GetCurrentDirectory();
        try
        {
            // The current directory is process-wide, so it is set to the package folder only
            // inside try and restored in finally.
            Directory.SetCurrentDirectory(folder.Path);
            Assert.Equal(selected, MatroxSv2FirmwareComponents.GetRequiredFilesList(package, folder.Path, false, out totalFileSize));
            // Trace: Tools.tar.gz 100 (declared) + a.bin 4 + arp1.bin 2 + arp2.bin 3 + licence.dat
            // 7 = 116, and the contents file and its signature add nothing. Adding b.bin's 7 bytes
            // gives 123 for all components.
            Assert.Equal(116, totalFileSize);
            Assert.Equal(all, MatroxSv2Firmware.GetRequiredFilesList(package, folder.Path, true));

            // The firmware's instance overloads are expected to give the same lists when the unit
            // reports that none of the files exist.
            MatroxSv2Firmware firmware = new MatroxSv2Firmware(NoFileUnit.RunCommands, null, folder.Path, null);
            Assert.Equal(selected, firmware.GetRequiredFilesList(package));
            Assert.Equal(all, firmware.GetRequiredFilesList(package, true, out totalFileSize));
            Assert.Equal(123, totalFileSize);
        }
        finally
        {
            Directory.SetCurrentDirectory(currentDirectory);
        }
    }
}

/// <summary>
/// Answers every command as a unit on which no file exists
/// </summary>
public static class NoFileUnit
{
    /// <summary>
    /// Every command gets the single answer "1" with a return of 0, which means the commands were
    /// sent.
    /// </summary>
    public static int RunCommands(IEnumerable<string> commands, out List<string> response)
    {
        response = new List<string> { "1" };
        return 0;
    }
}
