/*
 * Runs shell commands on the local machine by writing them to a /bin/bash process and collecting
 * what it prints, and presents that machine as a device with the identifiers "local". The static
 * CommandDelegate does the work: RunCommands forwards to it, and the constructor hands it to the
 * firmware object that CopyTools, Lock and Unlock use. When the static ExtraLogging flag is set,
 * each call appends its commands, stdout lines and stderr lines to a log file.
 */
using Utilities.Device;

#pragma warning disable 1591
namespace Matrox
{
    public class MatroxSv2LocalDevice : MatroxSv2Device
    {
        /// <summary>
        /// This lock is static, so every instance and every call of the static CommandDelegate
        /// share one write lock, and log sections from concurrent calls do not interleave.
        /// </summary>
        private static System.Threading.ReaderWriterLockSlim logLocker = new System.Threading.ReaderWriterLockSlim();
        private const string ExtraLoggingFile = "localhost.log";

        public MatroxSv2LocalDevice(UpdateDelegate updateDelegate, string sourceFolder, System.Resources.ResourceManager resources)
        {
            SourceFolder = sourceFolder;
            Identifier = "local";
            UniqueIdentifier = "local";
            UpdateHandler += updateDelegate;
            // The static CommandDelegate method is passed as the firmware's command runner, so
            // firmware commands run through the same local bash logic.
            Firmware = new MatroxSv2Firmware(CommandDelegate, ReportUpdate, sourceFolder, resources);
        }

        public static bool ExtraLogging { get; set; }

        private MatroxSv2LocalDevice()
        {
        }

        public void CopyTools()
        {
            // SourceFolder is joined to the archive names by plain concatenation, so it must end
            // with a path separator.
            Firmware.RunCommand("mkdir -p /tmp/tools");
            Firmware.RunCommand("tar -zxf " + QuoteForShell(SourceFolder + "Tools.tar.gz") + " -C /tmp/tools/");
            Firmware.RunCommand("/bin/chmod +x /tmp/tools/*");
            Firmware.RunCommand("unzip -o " + QuoteForShell(SourceFolder + "FirmwareUpdaterbackground.zip") + " '*.png' -d /tmp/tools/");
        }

        private static string QuoteForShell(string value)
        {
            // Wraps the value in single quotes and turns each embedded quote into '\'' (close the
            // quote, add an escaped quote, reopen), so bash reads the value as one literal word;
            // for example ab'c becomes 'ab'\''c', and null becomes ''.
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        public override bool Lock()
        {
            return Firmware.Lock(Identifier);
        }

        public override void Unlock()
        {
            Firmware.Unlock();
        }

        public override int RunCommands(System.Collections.Generic.IEnumerable<string> commands, out System.Collections.Generic.List<string> response)
        {
            return CommandDelegate(commands, out response);
        }

        public static int CommandDelegate(System.Collections.Generic.IEnumerable<string> commands, out System.Collections.Generic.List<string> response)
        {
            response = new System.Collections.Generic.List<string>();
            // Bash reads the commands from redirected stdin, so the whole list runs in one shell
            // session and can share state such as the working directory.
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo("/bin/bash");
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardInput = true;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            if (ExtraLogging)
            {
                logLocker.EnterWriteLock();
                try
                {
                    // Write failures are swallowed. If opening the file throws, finally still
                    // releases the lock and the exception propagates.
                    System.IO.StreamWriter streamWriter = System.IO.File.AppendText(ExtraLoggingFile);
                    streamWriter.WriteLine("Commands:");
                    try
                    {
                        foreach (string command in commands)
                        {
                            streamWriter.WriteLine(command);
                        }
                    }
                    catch
                    {
                    }
                    streamWriter.Close();
                }
                finally
                {
                    logLocker.ExitWriteLock();
                }
            }
            System.Collections.Generic.List<string> errorResponse = null;
            if (ExtraLogging)
            {
                errorResponse = new System.Collections.Generic.List<string>();
            }
            System.Diagnostics.Process process = null;
            // Start is retried until it yields a process, and its exceptions are swallowed; the
            // loop has no retry limit.
            while (process == null)
            {
                try
                {
                    process = System.Diagnostics.Process.Start(startInfo);
                }
                catch
                {
                }
            }
            foreach (string command in commands)
            {
                process.StandardInput.WriteLine(command);
            }
            // The trailing exit ends bash after the commands, so stdout reaches end of stream and
            // the read loop below stops.
            process.StandardInput.WriteLine("exit");

            string stdout = string.Empty;
            string stderr = string.Empty;
            // Stderr is drained alongside stdout, so a command writing much to stderr cannot fill its
            // pipe and block bash before stdout ends.
            System.Threading.Tasks.Task<string> errorOutput = process.StandardError.ReadToEndAsync();
            while (stdout != null)
            {
                stdout = process.StandardOutput.ReadLine();
                // A null line means stdout has ended. Lines ending with ">exit" are left out of
                // the response.
                if ((stdout != null) && (!stdout.EndsWith(">exit")))
                {
                    response.Add(stdout);
                }
            }
            // Stderr lines are split from what was drained; Peek of -1 ends the loop. Stderr lines
            // are kept only for logging, never returned.
            System.IO.StringReader standardError = new System.IO.StringReader(errorOutput.Result);
            // Result blocks until stderr reaches end of stream, so all stderr text is in hand
            // before the process is closed.
            process.Close();
            while (stderr != null)
            {
                if (standardError.Peek() == -1)
                {
                    break;
                }
                stderr = standardError.ReadLine();
                if (stderr != null)
                {
                    if (ExtraLogging)
                    {
                        errorResponse.Add(stderr);
                    }
                }
            }

            if (ExtraLogging)
            {
                logLocker.EnterWriteLock();
                try
                {
                    // Each section is written only when it is non-empty. A failing write skips the
                    // rest of that section, but the writer is still closed.
                    System.IO.StreamWriter streamWriter = System.IO.File.AppendText(ExtraLoggingFile);
                    if (response.Count > 0)
                    {
                        try
                        {
                            streamWriter.WriteLine("Responses:");
                            foreach (string s in response)
                            {
                                streamWriter.WriteLine(s);
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (errorResponse.Count > 0)
                    {
                        try
                        {
                            streamWriter.WriteLine("Errors:");
                            foreach (string s in errorResponse)
                            {
                                streamWriter.WriteLine(s);
                            }
                        }
                        catch
                        {
                        }
                    }
                    streamWriter.Close();
                }
                finally
                {
                    logLocker.ExitWriteLock();
                }
            }
            // The result is always 0, whatever the commands' exit statuses; callers get only the
            // stdout lines.
            return 0;
        }
    }
}
#pragma warning restore 1591
