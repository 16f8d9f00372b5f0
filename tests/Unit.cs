/*
 * Prepares a fresh unit root under the temp folder and points the device code's bash at it through
 * environment variables, then records the progress that devices made from it report. Those
 * variables belong to the whole process, so the latest Unit built is the one every later bash
 * command enters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Matrox;

/// <summary>
/// A fresh stand-in unit (stubs/sv2-device) that MatroxSv2LocalDevice's bash enters; tests that
/// use one belong to the "Unit" collection because the unit is chosen by environment variables
/// </summary>
public class Unit
{
    /// <summary>
    /// Found once per type; it ends with a slash so script names are appended directly.
    /// </summary>
    static readonly string standIn = FindStandIn();

    public Unit(params string[] shares)
    {
        Root = Path.Combine(Path.GetTempPath(), "sv2unit-" + Guid.NewGuid().ToString("N"));
        // Cleared so the bash running make-root does not source the enter script of an earlier
        // unit; it is set afterwards so later bash commands do.
        Environment.SetEnvironmentVariable("BASH_ENV", null);
        using (Process process = Process.Start("bash", standIn + "make-root " + Root))
        {
            process.WaitForExit();
        }
        Environment.SetEnvironmentVariable("BASH_ENV", standIn + "enter");
        Environment.SetEnvironmentVariable("SV2_DEVICE_ROOT", Root);
        // Several folders are joined with colons; none gives an empty value.
        Environment.SetEnvironmentVariable("SV2_DEVICE_SHARE", string.Join(":", shares));
        Messages = new List<string>();
        Percents = new List<int>();
    }

    public string Root { get; private set; }

    public List<string> Messages { get; private set; }

    public List<int> Percents { get; private set; }

    /// <summary>
    /// Path on this machine of a file of the unit
    /// </summary>
    public string this[string path]
    {
        // Plain concatenation, so the path must start with a slash.
        get { return Root + path; }
    }

    public string Log
    {
        get { return File.ReadAllText(this["/var/log/device.log"]); }
    }

    public MatroxSv2LocalDevice Device(string sourceFolder = "/tmp/")
    {
        // Each report appends to both lists, so Percents[i] and Messages[i] belong together.
        MatroxSv2LocalDevice device = new MatroxSv2LocalDevice((percent, message) => { Percents.Add(percent); Messages.Add(message); }, sourceFolder, null);
        device.Firmware.ProductInformation = new ProductInformation();
        return device;
    }

    public List<string> Run(string command)
    {
        List<string> response;
        MatroxSv2LocalDevice.CommandDelegate(new[] { command }, out response);
        return response;
    }

    static string FindStandIn()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "stubs/sv2-device/make-root")))
        {
            // TrimEnd drops the trailing slash so GetDirectoryName yields the parent, not the same
            // folder.
            folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        }
        return Path.Combine(folder, "stubs/sv2-device/");
    }
}
