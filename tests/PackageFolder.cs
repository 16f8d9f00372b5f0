using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// A temporary folder holding an update package written by a test
/// </summary>
public class PackageFolder
{
    public PackageFolder()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sv2pkg-" + Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(Path);
    }

    public string Path { get; private set; }

    public string Write(string name, string text)
    {
        File.WriteAllText(Path + name, text);
        return name;
    }

    /// <summary>
    /// Writes name.xml with its .sig beside it
    /// </summary>
    public void WriteSigned(string name, string xml)
    {
        Write(name + ".xml", xml);
        Write(name + ".xml.sig", "signature");
    }

    /// <summary>
    /// Writes archive, a tar.gz of the files of folder (both in this package folder)
    /// </summary>
    public void TarGz(string archive, string folder, string files)
    {
        using (System.Diagnostics.Process tar = System.Diagnostics.Process.Start("tar", "-czf " + Path + archive + " -C " + Path + folder + " " + files))
        {
            tar.WaitForExit();
        }
    }

    public static string Md5(string text)
    {
        StringBuilder result = new StringBuilder();
        foreach (byte b in MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text)))
        {
            result.Append(b.ToString("x2"));
        }
        return result.ToString();
    }
}
