/*
 * Drives a Linux-based device through a firmware update by building shell command strings and
 * handing them to a command delegate via RunCommands, through which nearly all device access
 * passes. Most queries end with 'echo $?', so the last response line is the exit status that
 * callers compare with "0". Partitions are mounted under mountLocker and recorded in
 * UpdaterMounts, and boot flags, backups and counters are then written to them. Progress flows
 * from ProgressReport into SetUpdateRegister, which writes a hardware register and a percent file
 * and may start a progress display. Lock and Unlock hand off to deviceLocker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Matrox
{
    public partial class MatroxSv2Firmware
    {
        /// <summary>
        /// Removes any leftover test folder first so that mkdir is not failing only because the
        /// folder already exists. The exit status echoed after mkdir is the last response line, so
        /// true means mkdir succeeded.
        /// </summary>
        public bool CanCreateTempFolders()
        {
            List<string> commands = new List<string>();
            commands.Add(@"rm -rf /tmp/testaccess");
            commands.Add(@"mkdir /tmp/testaccess ; echo $?");
            List<string> result;
            // RunCommands does not append its own 'echo $?', so the status comes only from the
            // explicit echo in the second command.
            RunCommands(commands, out result);
            return result[result.Count - 1] == "0";
        }

        /// <summary>
        /// Finds the fdisk line whose first column is the device path plus the identifier, such as
        /// "/dev/sda" + "2". It returns the third column minus the second. For example, "/dev/sda2
        /// 2048 1050623 ..." gives 1048575. The result is 0 when no line matches.
        /// </summary>
        public int GetPartitionSize(string devicePath, string partitionIdentifier)
        {
            int result = 0; // in bytes

            List<string> lines;
            // With -u, fdisk lists the start and end columns in sectors.
            RunCommand(@"/sbin/fdisk -u -l " + devicePath, out lines);
            foreach (string line in lines)
            {
                if (line.StartsWith(devicePath + partitionIdentifier))
                {
                    string[] tokens = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    result = Convert.ToInt32(tokens[2]) - Convert.ToInt32(tokens[1]);
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Scans every fdisk line that begins with the device path and keeps the largest value in
        /// the third column. Header lines such as "Disk /dev/sda: ..." begin with "Disk" and are
        /// skipped. If partitions end at 1050623 and 4196351, the result is 4196351. It is 0 when
        /// no partition line is found.
        /// </summary>
        public int GetLastPartitionBlock(string devicePath)
        {
            int result = 0; // in bytes

            List<string> lines;
            RunCommand(@"/sbin/fdisk -u -l " + devicePath, out lines);
            foreach (string line in lines)
            {
                if (line.StartsWith(devicePath))
                {
                    int lastBlock = Convert.ToInt32(line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries)[2]);
                    if (lastBlock > result)
                    {
                        result = lastBlock;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Prepares the second partition of the target device so that the next boot behaves as
        /// requested. It creates the config, logs, boot and firmware folders, sets or clears the
        /// maintenance marker, and then either stages the files and counters for the updater to
        /// resume or removes them. For "/dev/sda" the partition is "/dev/sda2". For a name not
        /// starting with "/dev/sd", such as "/dev/mmcblk0", it is "/dev/mmcblk0p2".
        /// </summary>
        public virtual void SetNextBoot(bool maintenance, bool restartUpdater, MatroxSv2FirmwareComponents.UpdatePackageContents fileContents)
        {
            string mountPath = MountPartition(fileContents.DevicePath + (fileContents.DevicePath.StartsWith("/dev/sd") ? "2" : "p2"), true, 3);

            bool updateLBL = true;
            // A cloud update never writes the 'go' file. The updater is then not told to pick up
            // firmware/new on restart.
            if ((updateParameters & UpdateParameters.CloudUpdate) == UpdateParameters.CloudUpdate)
            {
                updateLBL = false;
            }

            // RW folder must, exist
            if (!string.IsNullOrWhiteSpace(mountPath))
            {
                if (!mountPath.EndsWith("/"))
                {
                    mountPath += @"/";
                }
                RunCommand(@"mkdir -p " + mountPath + @"config/ >& /dev/null");
                RunCommand(@"mkdir -p " + mountPath + @"logs/ >& /dev/null");

                string bootFolder = mountPath + @"boot/";
                RunCommand(@"mkdir -p " + bootFolder + @" >& /dev/null");

                string firmwareFolder = mountPath + @"firmware/";
                RunCommand(@"mkdir -p " + firmwareFolder + @" >& /dev/null");
                RunCommand(@"mkdir -p " + firmwareFolder + @"new/ >& /dev/null");

                // The version cache is kept only when the package contains a
                // MAINTENANCE_FILE_SYSTEM component. Otherwise it is deleted, so versions are
                // re-read after the update.
                bool versionCache = true;
                if (fileContents != null)
                {
                    foreach (MatroxSv2FirmwareComponents.FirmwareComponent component in fileContents.FirmwareComponentList)
                    {
                        if (component.Name == @"MAINTENANCE_FILE_SYSTEM")
                        {
                            versionCache = false;
                            break;
                        }
                    }
                }

                if (versionCache)
                {
                    // We should get rid of the versioncache, so that the system reports properly after the update.
                    RunCommand(@"rm " + mountPath + "/firmware/versioncache");
                }

                // The presence of boot/mm is the maintenance flag. Touching or removing it sets or
                // clears maintenance mode for the next boot.
                if (maintenance)
                {
                    RunCommand(@"touch " + bootFolder + "mm");
                }
                else
                {
                    RunCommand(@"rm " + bootFolder + "mm >& /dev/null");
                }

                // Cleanup previous cloud rollback
                    RunCommand(@"rm " + firmwareFolder + "cl >& /dev/null");
                    RunCommand(@"rm " + bootFolder + "rt >& /dev/null");

                // The restartUpdater branch leaves the state that the updater reads when it starts
                // again. The cmd file holds the command line, firmware/new holds the update files,
                // 'go' holds the staging path, 'ct' and 'cc' hold the total component count and
                // the current percentage, and 'cl' holds the component names.
                if (restartUpdater)
                {
                    if (this.ResetConfiguration)
                    {
                        RunCommand(@"touch " + bootFolder + "resetlater");
                    }
                    if (!string.IsNullOrWhiteSpace(CommandLine))
                    {
                        string cmdPath = firmwareFolder + "cmd";
                        // The file is deleted before AppendText, so cmd holds only the current
                        // CommandLine and not the text of earlier runs.
                        if (File.Exists(cmdPath))
                        {
                            File.Delete(cmdPath);
                        }

                        StreamWriter sw = File.AppendText(cmdPath);
                        sw.Write(CommandLine);
                        sw.Close();
                    }

                    // The copy happens at most once per instance, because filesCopiedLocally stays
                    // true afterwards. It is skipped when the source already is firmware/new. Old
                    // files are emptied first so that no stale component remains.
                    if (!filesCopiedLocally && SourceFolder != (firmwareFolder + @"new/"))
                    {
                        ProgressReport(-1, GetResource(@"CopyingUpdateFiles").Replace(@"%source%", SourceFolder).Replace(@"%destination%", firmwareFolder + @"new/"));
                        RunCommand(@"rm -rf " + firmwareFolder + @"new/*");
                        RunCommand(@"cp " + ShellQuote(SourceFolder) + @"* " + firmwareFolder + @"new/");
                        filesCopiedLocally = true;
                    }

                    if (updateLBL)
                    {
                        RunCommand("echo \"/rw/firmware/new/\" > " + firmwareFolder + @"go");
                    }
                    RunCommand("echo \"" + totalComponentCount + "\" > " + firmwareFolder + @"ct");
                    RunCommand("echo \"" + percentage + "\" > " + firmwareFolder + @"cc");

                    // Each name is appended on its own line. The list was emptied earlier in this
                    // method, so it holds only this package's components.
                    foreach (MatroxSv2FirmwareComponents.FirmwareComponent component in fileContents.FirmwareComponentList)
                    {
                        RunCommand("echo " + ShellQuote(component.Name) + " >> " + firmwareFolder + @"cl");
                    }
                }
                else
                {
                    // Without a restart, the staging markers are removed. The globs c? and c??
                    // cover two- and three-character names, which include ct, cc and cl.
                    RunCommand(@"rm -f " + firmwareFolder + @"go >& /dev/null");
                    RunCommand(@"rm -f " + firmwareFolder + @"c? >& /dev/null");
                    RunCommand(@"rm -f " + firmwareFolder + @"c?? >& /dev/null");

                    // resetrw requests the reset for this boot, and clearing ResetConfiguration
                    // stops a later call from requesting it again.
                    if (this.ResetConfiguration)
                    {
                        RunCommand(@"touch " + bootFolder + "resetrw");
                        ResetConfiguration = false;
                    }
                }
                // sync flushes the marker files to storage before any reboot that may follow.
                RunCommand(@"sync");
            }
        }

        // Use this Lock instead of the 'static Lock' to test for a lock, and call Lock().
        public bool IsLocked(string systemIdentifier)
        {
            // Returns true only when a non-empty lock address is stored and it differs from the
            // given identifier. An empty address or a matching one means not locked.
            bool lookedLocked = false;
            if (!TakeOverLock)
            {
                // Because the machinekey routine takes a couple of seconds, we can actually call this before
                // we get to the Lock() in the MPI code that sets takeover if we're on the same ip/mac/serial etc.
                // And because the firmware files get deleted if we're takeover, and Validator thinks its locked out
                // we can get here
                // So only call IsLocked if we're not called by a validator with the takeover lock option.
                string lockAddress = GetLockAddress();
                if (lockAddress != string.Empty) // With the new lock security, check that the LockAddress isn't zero length.
                {
                    if (lockAddress != systemIdentifier)
                    {
                        lookedLocked = true;
                    }
                }
            }
            return lookedLocked;
        }

        public string GetLockAddress()
        {
            Log.Debug(@"Entering MatroxSv2Firmware.GetLockAddress");
            string result = deviceLocker.LockAddress;
            Log.Debug(@"Exiting MatroxSv2Firmware.GetLockAddress with address=" + result);
            return result;
        }

        /// <summary>
        /// With IgnoreLock set, no lock is taken, and the result is just whether the device is
        /// currently unlocked. Otherwise it tries the lock with the TakeOverLock setting. If that
        /// fails, it reports the overwrite and retries with takeover forced to true, so the
        /// returned value reflects that second attempt.
        /// </summary>
        public bool Lock(string systemAddress)
        {
            bool result = true;

            if (IgnoreLock)
            {
                result = !deviceLocker.IsLocked;
            }
            else
            {
                Log.Debug(@"Entering MatroxSv2Firmware.Lock with systemAddress=" + systemAddress);
                // The address is stored before the attempt, so it is set even when both lock
                // attempts fail.
                lockAddress = systemAddress;
                result = deviceLocker.Lock(systemAddress, TakeOverLock);
                if (!result)
                {
                    ProgressReport(-1, GetResource(@"ErrorLocalUpdaterOverwritingLockFile"));
                    result = deviceLocker.Lock(systemAddress, true);
                }

                Log.Debug(@"Exiting MatroxSv2Firmware.Lock with returnValue=" + result);
            }
            return result;
        }

        /// <summary>
        /// Mirrors Lock. When IgnoreLock is set, no lock was taken, so nothing is released.
        /// </summary>
        public void Unlock()
        {
            if (!IgnoreLock)
            {
                Log.Debug(@"Entering MatroxSv2Firmware.Unlock");
                deviceLocker.Unlock();
                Log.Debug(@"Exiting MatroxSv2Firmware.Unlock");
            }
        }

        public bool IsWebServiceRunning(string serviceName)
        {
            Log.Debug(@"Entering MatroxSv2Firmware.IsWebServiceRunning checking for " + serviceName);
            bool result = false;

            List<string> response;
            // The grep command line itself contains the service name, so it shows up in the ps
            // output too. The loop below skips any line that contains "grep".
            RunCommand(@"ps | grep " + serviceName + @".WebServiceHost", out response);
            foreach (string responseItem in response)
            {
                if (responseItem.Contains(serviceName) && !responseItem.Contains(@"grep"))
                {
                    result = true;
                    break;
                }
            }
            Log.Debug(@"Entering MatroxSv2Firmware.IsWebServiceRunning returning " + result.ToString());
            return result;
        }

        public virtual void SendRestartCommand()
        {
            SendRestartCommand(false, false);
        }

        /// <summary>
        /// Mounts the current root device read-write, and also the other root partition by swapping
        /// a trailing 3 and 1. For example, "/dev/mmcblk0p3" pairs with "/dev/mmcblk0p1", and any
        /// name not ending in 3 gets a trailing 3. The other partition's mount path is returned
        /// through the out parameter, or an empty string if it could not be mounted.
        /// </summary>
        public void PrepareFileSystemsForInfoFileWrite(out String otherFileSystem)
        {
            string rootDevice = GetRootMountDevice();
            MountPartition(rootDevice, true);
            string otherRootDevice = rootDevice.Substring(0, rootDevice.Length - 1) +
                                     (rootDevice.EndsWith("3") ? "1" : "3");
            otherFileSystem = MountPartition(otherRootDevice, true);
        }

        /// <summary>
        /// Shows a restart message and records the Rebooting state with the current percentage. It
        /// reboots only when this is not a cloud update. With performPmcReset it may first rearm
        /// the watchdog and wait 30 seconds when the -gtpc call succeeds.
        /// </summary>
        public void SendRestartCommand(bool performPmcReset, bool rearmPmcWatchdog)
        {
            Log.Debug(@"Entering MatroxSv2Firmware.SendRestartCommand");
            List<string> response;

            RunCommand(@"/tmp/tools/MvxLcdDemo -r 10 -p1 ""==== RESTARTING ====" + "\" -p2 \"####################\"");
            if (DefaultHardwareRevision > -1)
            {
                RunCommand(@"/usr/local/bin/udrvsv2.sh");
            }

            SetUpdateRegister(UpdateRegisterState.Rebooting, percentage);

            bool updateLBL = true;
            if ((updateParameters & UpdateParameters.CloudUpdate) == UpdateParameters.CloudUpdate)
            {
                updateLBL = false;
            }
            if (updateLBL)
            {
                if (performPmcReset)
                {
                    if (rearmPmcWatchdog)
                    {
                        RunCommand(@"/tmp/tools/SolvitraResetCtrl-NoDrv -wrt 90 -wre -wrce ; echo $? ; echo 0");
                    }

                    // The tool's own output goes to /dev/null. This makes response[0] the tool's
                    // exit status, and the command already contains 'echo $?', so RunCommand adds
                    // nothing.
                    RunCommand(@"/tmp/tools/SolvitraResetCtrl-NoDrv -gtpc >& /dev/null 2>&1 ; echo $? ; echo 0", out response);
                    if (response[0] == "0")
                    {
                        RunCommand(@"sleep 30");
                    }
                }
                // RunCommands sees /sbin/reboot and invokes the delegate once without waiting for
                // a reply.
                RunCommand(@"/sbin/reboot");
            }
            Log.Debug(@"Exiting MatroxSv2Firmware.SendRestartCommand");
        }

        /// <summary>
        /// Sends every command to the delegate in one call. It retries until the delegate returns 0
        /// and the response has at least one line, and exceptions count as a failed try. If any
        /// command reboots, runs the connman static script or launches LocalUpdater.exe, it makes a
        /// single attempt, because no reply is expected. The returned state is always Success.
        /// </summary>
        public UpdateReturnState RunCommands(List<string> commands, out List<string> response)
        {
            UpdateReturnState state = UpdateReturnState.Success;

            int numTries = 0;
            response = null;
            bool noResponse = false;
            foreach (string command in commands)
            {
                if (command.Contains(@"/sbin/reboot") || command.StartsWith(ConnmanStaticScript) || command.Contains(@"LocalUpdater.exe"))
                {
                    noResponse = true;
                    break;
                }
            }

            // numTries holds the response line count, so the loop also repeats when the delegate
            // reports success but returns no lines.
            while (numTries == 0)
            {
                int result = -1;
                try
                {
                    result = commandDelegate.Invoke(commands, out response);
                }
                catch
                {
                    // Try again.
                }
                if (noResponse)
                {
                    break;
                }
                if (result == 0)
                {
                    numTries = response.Count;
                }
            }
            return state;
        }

        public UpdateReturnState RunCommand(string command)
        {
            List<string> response;
            return RunCommand(command, out response);
        }

        /// <summary>
        /// Appends '; echo $?' unless the command already has it. The last response line is then
        /// the exit status, and the response is not left empty, which the retry loop in RunCommands
        /// depends on.
        /// </summary>
        public UpdateReturnState RunCommand(string command, out List<string> response)
        {
            if (!command.Contains(@"echo $?"))
            {
                command += @" ; echo $?";
            }

            List<string> commands = new List<string>();
            commands.Add(command);

            return RunCommands(commands, out response);
        }

        /// <summary>
        /// Sets the device clock from this host's local time, then hwclock -u -w stores that system
        /// time in the hardware clock as UTC.
        /// </summary>
        public void SetDateTime()
        {
            Log.Debug(@"Entering SetDateTime");
            RunCommand(@"date -s """ + DateTime.Now.ToString(@"yyyy-MM-dd H:mm:ss") + "\"");
            RunCommand(@"/sbin/hwclock -u -w");
            Log.Debug(@"Exiting SetDateTime");
        }

        /// <summary>
        /// Takes the first word of the component name as the adapter name, for example "eth0" from
        /// "eth0 Ethernet". It finds that adapter's HWaddr line in ifconfig output. grep -A1 also
        /// returns the following line, which holds the IPv4 address when one is set.
        /// </summary>
        public void GetNetworkAddress(MatroxSv2FirmwareComponents.NetworkAddress networkComponent)
        {
            // extract the network adapter type from the component name
            string[] tokens = networkComponent.Name.Split(new char[] { ' ' });
            string adapterType = tokens[0];

            List<string> response;
            RunCommand(@"ifconfig | grep -A1 'HWaddr'", out response);
            for (int i = 0; i < response.Count; i++)
            {
                if (response[i].StartsWith(adapterType)) // Must be exact as we want to filter stuff like the Wii LAN as well.
                {
                    // Takes the text after "HWaddr " and drops the colons, so the six hex pairs
                    // are joined into one string. Trim removes the trailing padding that ifconfig
                    // prints.
                    tokens = response[i].Split(new string[] { @"HWaddr " }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new char[] { ':' });
                    networkComponent.MacAddress = string.Empty;
                    foreach (string token in tokens)
                    {
                        networkComponent.MacAddress += token;
                    }
                    networkComponent.MacAddress = networkComponent.MacAddress.Trim();

                    // The next line should be going with the IP Address
                    if (response.Count > (i + 1))
                    {
                        if (response[i + 1].Contains("inet addr:"))
                        {
                            // From a line such as "inet addr:A.B.C.D  Bcast:...", the text after
                            // the first colon is cut at the first space, which leaves "A.B.C.D".
                            // If there is no such line, CurrentAddress is left unchanged.
                            networkComponent.CurrentAddress = response[i + 1].Split(new char[] { ':' })[1].Split(new char[] { ' ' })[0];
                            break;
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// pipefail makes a failing md5sum produce a non-zero status even though cut succeeds. When
        /// the status is 0, the first line is the hash. Otherwise the result is an empty string.
        /// </summary>
        public string GetFileMD5(string filePath)
        {
            string result = string.Empty;
            List<string> response;
            RunCommand(@"set -o pipefail ; /usr/bin/md5sum " + ShellQuote(filePath) + " | cut -f1 -d ' ' ; echo $?", out response);
            if (response[response.Count - 1] == "0")
            {
                result = response[0];
            }
            return result;
        }

        /// <summary>
        /// Writes the state and percentage to register 0x1EFC and to the percent file on /rw. While
        /// updating, it can also start the progress bar display. registerAccessLocker serializes
        /// callers, and state holds the last value so the next call can tell that an update is
        /// under way.
        /// </summary>
        public void SetUpdateRegister(UpdateRegisterState newState, int percentComplete)
        {
            registerAccessLocker.EnterWriteLock();

            // Only UpdateComplete or UpdateFailed may report 100. Any other state is capped at 99,
            // so the display never shows a full bar before the end.
            if (percentComplete > 99 && newState != UpdateRegisterState.UpdateComplete && newState != UpdateRegisterState.UpdateFailed)
            {
                percentComplete = 99;
            }

            // The state value is OR'ed with the percent and written as eight hex digits. A percent
            // of 42 contributes 0x2A to the low bits.
            RunCommand(@"cd /tmp/tools/ ; ./SolvitraReg -w 0x1EFC 0x" + ((int)newState | percentComplete).ToString("X8"));
            try
            {
                string mountPath = MountPartition(@"/dev/mmcblk0p2", true, 3, @"/rw");
                if (!string.IsNullOrWhiteSpace(mountPath))
                {
                    RunCommand("echo \"" + percentComplete + "\" > " + mountPath + PERCENTCOMPLETEFILE);
                    if (sv2DisplayProgress && !updatingSv2Components)
                    {
                        // The display is considered both on entering the Updating state and while
                        // it lasts, so later calls can restart it.
                        if (newState == UpdateRegisterState.Updating || state == UpdateRegisterState.Updating)
                        {
                            string srcDisplayTool = mountPath + @"/firmware/new/SolvitraProgressBarDisplay-NoDrv";
                            // If firmware/new has no display tool, the one from the installed
                            // system on partition 3 is copied in. That partition is mounted
                            // read-only for this.
                            if (!File.Exists(srcDisplayTool))
                            {
                                string standardMountPath = MountPartition(@"/dev/mmcblk0p3", false);
                                if (!string.IsNullOrWhiteSpace(standardMountPath))
                                {
                                    string oldTool = standardMountPath + "/usr/local/bin/SolvitraProgressBarDisplay-NoDrv";
                                    if (File.Exists(oldTool))
                                    {
                                        File.Copy(oldTool, srcDisplayTool);
                                    }
                                }
                            }

                            string dstDisplayTool = @"/tmp/tools/SolvitraProgressBarDisplay-NoDrv";
                            DateTime srcToolLastWriteTime = File.GetLastWriteTime(srcDisplayTool);
                            DateTime dstToolLastWriteTime = File.GetLastWriteTime(dstDisplayTool);
                            // The tool in /tmp/tools is replaced only when the staged copy is
                            // newer, which avoids a copy on every progress step.
                            if (srcToolLastWriteTime > dstToolLastWriteTime)
                            {
                                File.Copy(srcDisplayTool, dstDisplayTool, true);
                            }

                            List<string> response = null;
                            // The display may run only if the root partition ends in 1, or if the
                            // sv2 module is not loaded (grep exit status 1). It also needs the
                            // ActivitySwirl images in /tmp/tools.
                            bool isActive = GetMountPathPartition(@"/").EndsWith("1");
                            if (!isActive)
                            {
                                RunCommand(@"lsmod | grep 'sv2' >& /dev/null ; echo $?", out response);
                                isActive = response[0] == "1";
                            }
                            if (isActive)
                            {
                                RunCommand(@"ls /tmp/tools/ActivitySwirl??.png >& /dev/null ; echo $?", out response);
                                isActive = response[0] == "0";
                            }

                            if (isActive)
                            {
                                // The bracketed first letter stops grep from matching its own
                                // command line. Status 1 means no such process was found.
                                RunCommand(@"ps -ef | grep '[M]txProgressBarDisplay-NoDrv' >& /dev/null ; echo $?", out response);
                                if (response[0] == "1")
                                {
                                    RunCommand(@"ps -ef | grep '[V]alidator.exe -server' ; echo $?", out response);
                                    if (response[response.Count - 1] == "0")
                                    {
                                        // In ps -ef output, the second column is the process ID of
                                        // the Validator server, which is stopped before the
                                        // display starts.
                                        string[] tokens = response[0].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                        if (tokens.Length > 1)
                                        {
                                            RunCommand(@"kill " + tokens[1]);
                                        }
                                    }
                                    // The display is expected to write its process ID into
                                    // register 0x1AFC. Clearing the register first lets the loop
                                    // below detect that value.
                                    RunCommand(@"cd /tmp/tools/ ; ./SolvitraReg -w 0x1AFC 0");

                                    string commandLine = @"SolvitraProgressBarDisplay-NoDrv -i ./FirmwareUpdaterbackground.png -p 217 597 806 603 -a 480 470 544 534 --AnimBaseFileName ActivitySwirl --AnimStepLoopTimeMs 75";
                                    // The display command blocks until the tool exits, so it runs
                                    // on its own thread while this one polls.
                                    Thread task = new Thread(() =>
                                    {
                                        RunCommand(@"cd /tmp/tools/ ; ./" + commandLine);
                                    });
                                    task.Start();

                                    bool procIdSet = false;
                                    // Polls once a second. The loop ends when register 0x1AFC
                                    // reads anything other than "00000000", or when the ps check
                                    // returns status 1.
                                    while (!procIdSet)
                                    {
                                        RunCommand(@"sleep 1 ; cd /tmp/tools/ ; ./SolvitraReg -r 0x1AFC | grep 'Register' | cut -f2 -d'=' | cut -f2 -d'x'", out response);
                                        if (response.Count > 0)
                                        {
                                            try
                                            {
                                                procIdSet = response[0] != "00000000";
                                            }
                                            catch
                                            {
                                                // Not a concern.
                                            }
                                        }
                                        if (!procIdSet)
                                        {
                                            RunCommand(@"ps -ef | grep '[M]txProgressBarDisplay-NoDrv' >& /dev/null ; echo $?", out response);
                                            if (response[0] == "1")
                                            {
                                                procIdSet = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures in the percent file or the display are only logged. The state update
                // and lock release below still run.
                Log.Debug("Exception caught in SetUpdateRegister: " + e.ToString());
            }

            state = newState;
            registerAccessLocker.ExitWriteLock();
        }

        /// <summary>
        /// Sets LED 0 to the given color and blink codes. Unless finished is true, it also sets LED
        /// 1 to 0 0 and re-applies -sc 2 to both LEDs. With finished, the -sc 0 settings from the
        /// start are left in place.
        /// </summary>
        public void SetLedFlashState(LedColor ledColor, LedBlink ledBlink, bool finished = false)
        {
            RunCommand("cd /tmp/tools ; ./setled.sh -sc 0 0 ; ./setled.sh -sc 1 0 ; "
                + @"./setled.sh -i 0 -c " + ((int)ledColor).ToString() + @" -b " + ((int)ledBlink).ToString() +
                (finished ? string.Empty : @" ; ./setled.sh -i 1 -c 0 -b 0 ; ./setled.sh -sc 0 2 ; ./setled.sh -sc 1 2"));
        }

        public string GetPartitionMountPath(string partitionLabel)
        {
            Log.Debug(@"Entering MatroxSv2Firmware.GetPartitionMountPath with label=" + partitionLabel);
            string result = string.Empty;

            List<string> response;

            // The exit status of the pipeline is grep's, so "0" means some mount line contains the
            // label. Because grep matches substrings, the first line that contains the label is
            // used.
            RunCommand(@"mount | grep """ + partitionLabel + @""" ; echo $?", out response);
            if (response[response.Count - 1] == "0")
            {
                // An empty separator array splits on whitespace. For "/dev/mmcblk0p2 on /rw type
                // ext4 (rw,...)", token 2 is "/rw".
                result = response[0].Split(new char[] { })[2];
            }
            Log.Debug(@"Exiting MatroxSv2Firmware.GetPartitionMountPath with mountPath=" + result);
            return result;
        }

        public void ParfileBackup(String file)
        {
            List<String> resp;
            RunCommand("ls " + ShellQuote("/etc/device/" + file) + " ; echo $?", out resp);
            if(resp[resp.Count-1].Equals("0"))
            {
                Log.Info("A backup of the Parfile already exist.");
                return;
            }
            string cmd;
            RunCommand("ls /tmp/tools/SolvitraParFile ; echo $?" , out resp);
            if(resp[resp.Count-1].Equals("0"))
            {
                cmd = "/tmp/tools/SolvitraParFile -o ";
            }
            else
            {
                cmd = "/usr/local/bin/SolvitraParFile -o ";
            }
            String otherFileSystem;
            // Both root partitions have to be writable before the tool writes, and the out value
            // is needed for the second copy.
            PrepareFileSystemsForInfoFileWrite(out otherFileSystem);
            RunCommand(cmd + ShellQuote(InfoFolder + file), out resp);
            if (!string.IsNullOrWhiteSpace(otherFileSystem))
            {
                RunCommand("cp " + ShellQuote("/etc/device/" + file) + " " + ShellQuote(otherFileSystem + InfoFolder + file));
            }
        }

        /// <summary>
        /// Builds a fresh infoB.gg archive, replacing any existing one. It includes each
        /// configuration pattern that ls finds, plus the PMC settings, the version string and
        /// info3.gg. It then copies the archive to the other root partition.
        /// </summary>
        public bool ReadWriteBackUp()
        {
            ProgressReport(-1, "Creating a backup of the r/w configurations.");
            String[] configList = { "/rw/config/*", "/rw/test_results/*", "/rw/web/*", "/rw/shared/*", "/rw/key-*.xml", "/tmp/info3.gg" };
            String backUpFileName = "infoB.gg";
            List<String> resp;
            RunCommand("ls /etc/device/" + backUpFileName + " ; echo $?", out resp);
            if(resp[resp.Count-1].Equals("0"))
            {
                Log.Info("A backup of the configurations already exist.");
                RunCommand("rm -rf /etc/device/" + backUpFileName, out resp); // remove and create a new backup file
            }
            // info3.gg is copied to /tmp so that the last entry in configList, /tmp/info3.gg, can
            // be archived.
            RunCommand("cp /rw/firmware/info3.gg /tmp/info3.gg");
            String backUpFiles = " ";
            foreach (String configFile in configList)
            {
                // A pattern is added only when ls succeeds, which means the glob matched at least
                // one file.
                RunCommand("ls " + configFile + " ; echo $?", out resp);
                if (resp[resp.Count - 1].Equals("0"))
                {
                    backUpFiles += configFile + " ";
                }
            }
            RunCommand("/tmp/tools/readpmcsetting.sh > /tmp/pmc", out resp);
            backUpFiles += "/tmp/pmc ";
            RunCommand("echo " + ShellQuote(Version) + " > /tmp/versionNo");
            backUpFiles += "/tmp/versionNo ";
            if (!string.IsNullOrWhiteSpace(backUpFiles))
            {
                String otherFileSystem;
                PrepareFileSystemsForInfoFileWrite(out otherFileSystem);
                // -z compresses with gzip. The glob patterns are expanded by the shell when tar
                // runs.
                RunCommand("tar -czvf /etc/device/" + backUpFileName + " " + backUpFiles, out resp);
                if (!string.IsNullOrWhiteSpace(otherFileSystem))
                {
                    RunCommand("cp /etc/device/" + backUpFileName + " " + otherFileSystem + InfoFolder + backUpFileName);
                }
                ProgressReport(-1, "Backup done ! Version of Backup is " + Version);
                return true;
            }
            return false;
        }

        // Mounts a device.
        // requireWriteAccess: Asking for both ro and rw mounts in /tmp/<partition name> folder can cause Linux file access lockup.
        public virtual string MountPartition(string devicePath, bool requireWriteAccess, int numberOfAttempts = 3, string preferredMountFolder = null)
        {
            // The label is the last path segment, so "/dev/mmcblk0p2" gives "mmcblk0p2", and the
            // default folder is "/tmp/mmcblk0p2".
            string[] tokens = devicePath.Split(new char[] { '/' });
            string partitionLabel = tokens[tokens.Length - 1];

            string mountPath = string.Empty;
            bool mountOperationsPerformed = false;
            if (preferredMountFolder == null)
            {
                preferredMountFolder = @"/tmp/" + partitionLabel;
            }

            // The upgradeable read lock lets only one thread check the mount state and then take
            // the write lock to change it.
            mountLocker.EnterUpgradeableReadLock();
            // Each pass force-unmounts the folder, creates it and mounts the device. It repeats
            // until mount lists the label or the attempts run out. With the default of 3, after
            // three failed passes the empty path is returned.
            while (string.Empty == (mountPath = GetPartitionMountPath(partitionLabel)) && numberOfAttempts > 0)
            {
                mountOperationsPerformed = true;
                numberOfAttempts--;
                List<string> commands = new List<string>();
                commands.Add(@"umount -f " + preferredMountFolder + @" >& /dev/null");
                commands.Add(@"mkdir -p " + preferredMountFolder + @" >& /dev/null");
                commands.Add(@"mount -o " + (requireWriteAccess ? "rw" : "ro") + @" " + devicePath + " " + preferredMountFolder + @" >& /dev/null ; echo $?");
                mountLocker.EnterWriteLock();
                List<string> response;
                RunCommands(commands, out response);
                mountLocker.ExitWriteLock();
            }

            // The device was already mounted but without rw, so it is remounted read-write in
            // place. For the root file system, /var/lib is also unmounted afterwards.
            if (!mountOperationsPerformed && requireWriteAccess && !GetPartitionMountWriteAccess(partitionLabel))
            {
                RunCommand(@"mount -o remount,rw " + mountPath);
                mountOperationsPerformed = true;
                if (mountPath == @"/")
                {
                    RunCommand(@"umount /var/lib");
                }
            }

            mountLocker.ExitUpgradeableReadLock();

            // Every device this method mounted or remounted is added to UpdaterMounts once.
            // Devices that were already mounted correctly are not added.
            if (mountOperationsPerformed)
            {
                UpdaterMountsLocker.EnterUpgradeableReadLock();
                if (!UpdaterMounts.Contains(devicePath))
                {
                    UpdaterMountsLocker.EnterWriteLock();
                    UpdaterMounts.Add(devicePath);
                    UpdaterMountsLocker.ExitWriteLock();
                }
                UpdaterMountsLocker.ExitUpgradeableReadLock();
            }

            return mountPath;
        }

        /// <summary>
        /// Reads the root device from the kernel command line. For "console=ttyS0
        /// root=/dev/mmcblk0p3 rootwait", the text after the last "root=" is cut at the first
        /// space, giving "/dev/mmcblk0p3". If that value contains a colon, the part after the first
        /// colon is returned.
        /// </summary>
        protected string GetRootMountDevice()
        {
            string result = string.Empty;

            List<string> lines;
            RunCommand(@"cat /proc/cmdline", out lines);
            string[] tokens = lines[0].Split(new string[] { @"root=" }, StringSplitOptions.RemoveEmptyEntries);
            tokens = tokens[tokens.Length - 1].Split(new char[] { ' ' });
            if (tokens[0].Contains(":"))
            {
                tokens = tokens[0].Split(new char[] { ':' });
                result = tokens[1];
            }
            else
            {
                result = tokens[0];
            }

            return result;
        }

        protected bool GetPartitionMountWriteAccess(string partitionLabel)
        {
            Log.Debug(@"Entering MatroxSv2Firmware.GetPartitionMountWriteAccess with label=" + partitionLabel);
            bool result = false;

            List<string> response;

            // Not finding a result is not an error.
            RunCommand(@"mount | grep """ + partitionLabel + @""" | grep ""(rw,"" ; echo $?", out response);
            result = response[response.Count - 1] == "0";

            Log.Debug(@"Exiting MatroxSv2Firmware.GetPartitionMountWriteAccess with writeAccess=" + result);
            return result;
        }

        // From any /tmp partition despite its name.
        protected void DismountPartition(string partitionLabel, int retry = 99999999)
        {
            Log.Debug(@"Entering MatroxSv2Firmware.DismountPartition with partition label=" + partitionLabel);
            string mountPath = string.Empty;

            mountLocker.EnterUpgradeableReadLock();
            // A partition can be mounted at more than one path. The loop unmounts each path that
            // mount still reports, until none is left or retry reaches zero. Folders under /tmp
            // are also removed after unmounting.
            while (string.Empty != (mountPath = GetPartitionMountPath(partitionLabel)))
            {
                if (mountPath == @"/")
                {
                    break; // Never dismount the root FS.
                }

                mountLocker.EnterWriteLock();
                RunCommand(@"/bin/umount " + mountPath + @" >& /dev/null");
                if (mountPath.StartsWith(@"/tmp/"))
                {
                    RunCommand(@"rmdir " + mountPath);
                }
                mountLocker.ExitWriteLock();

                retry--;
                if (retry < 1)
                {
                    break;
                }
            }
            mountLocker.ExitUpgradeableReadLock();

            Log.Debug(@"Exiting MatroxSv2Firmware.DismountPartition");
        }

        /// <summary>
        /// skipLock lets a caller that already holds componentVersionCacheFileLocker update the
        /// version without taking the lock again.
        /// </summary>
        protected virtual void UpdateComponentVersionCacheFile(MatroxSv2FirmwareComponents.FirmwareComponent component, string version, bool skipLock = false)
        {
            if (!skipLock)
            {
                componentVersionCacheFileLocker.EnterWriteLock();
            }

            DevicePersistentInfo.SetComponentVersion(component.Name, version);

            if (!skipLock)
            {
                componentVersionCacheFileLocker.ExitWriteLock();
            }
        }

        /// <summary>
        /// IndexList[j] maps the j-th component of this batch to its slot in the shared
        /// currentVersions array. Threads that run different batches therefore each write only
        /// their own slots.
        /// </summary>
        private void GetComponentsVersionThread(ItemLock getVersionsItemList, string devicePath, string rootMountDevice, ref string[] currentVersions)
        {
            for (int j = 0; j < getVersionsItemList.FirmwareComponentList.Count; j++)
            {
                // Reads a directory of all component versions quickly, this is only stored back in FwVersionCacheFilePath once we are done querying the components version, not
                // every time this function is called.
                this.GetComponentVersion(getVersionsItemList.FirmwareComponentList[j], devicePath, rootMountDevice, out currentVersions[getVersionsItemList.IndexList[j]], true);
            }
        }

        /// <summary>
        /// Accepts a version that is non-blank, is no more than 5 characters longer than the
        /// component's first known version, and whose final character the regex allows. For
        /// example, "2.1.0" passes and "2.1.0#" fails. On failure, the ref value becomes the
        /// "Unknown" resource text.
        /// </summary>
        private bool ValidateVersionString(ref string version, MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent)
        {
            bool result = false;

            if (!string.IsNullOrWhiteSpace(version) && firmwareComponent.VersionList.Count > 0 && version.Length <= (firmwareComponent.VersionList[0].Length + 5))
            {
                // This string will check to make sure the following characters are not in the Label. If any of those are in there, Label is not valid.
                if (!(new Regex(@"[^a-zA-Z0-9/+.$ ]$")).IsMatch(version))
                {
                    result = true;
                }
            }

            if (!result)
            {
                version = GetResource(@"Unknown");
            }

            return result;
        }

        private static string ShellQuote(string value)
        {
            // Wraps the value in single quotes so the shell takes it literally. Each embedded
            // quote becomes '\'' so it closes, escapes and reopens, for example it's becomes
            // 'it'\''s'. A null value becomes ''.
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Never returns null. Both a missing resource and an exception from the lookup give an
        /// empty string.
        /// </summary>
        private string GetResource(string resourceName)
        {
            string result = null;
            try
            {
                result = MatroxCommon.GetResourceString(resourceName);
            }
            catch
            {
            }
            if (result == null)
            {
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Serializes all progress reporting under logLocker. It waits while the pause file
        /// /rw/firmware/p exists, adds percentToAdd to the running percentage (capped at 100) and
        /// pushes it to the register. It logs component timings, redraws the LCD bar, and forwards
        /// a timestamped message to updateDelegate.
        /// </summary>
        private void ProgressReport(int percentToAdd, string message, bool setRegisterPercent = true)
        {
            logLocker.EnterWriteLock();
            while (File.Exists("/rw/firmware/p"))
            {
                RunCommand(@"sleep 1 ; echo ""PAUSED""");
            }

            if (percentToAdd > 0)
            {
                percentage += percentToAdd;
                if (percentage > 100)
                {
                    percentage = 100;
                }
                // When setRegisterPercent is false, the register receives 0 for the percent, but
                // the running percentage still grows.
                SetUpdateRegister(UpdateRegisterState.Updating, setRegisterPercent ? percentage : 0);
            }

            if (message.StartsWith("Updating") && message.Contains("seconds to complete"))
            {
                // Parses messages such as 'Updating "X" took 12 seconds to complete'. The first
                // word after "took" gives "12", and the text between the first pair of double
                // quotes gives "X".
                string time = message.Split(new string[] { "took" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries)[0];
                string component = message.Split(new char[] { '"' })[1];

                List<string> response = null;

                RunCommand(@"cat /rw/firmware/updatetime.csv ; echo $?", out response);
                bool componentExists = false;
                if (response[response.Count - 1] == "0")
                {
                    // The last response line is the cat exit status, so the loops stop one line
                    // early.
                    for (int i = 0; i < response.Count - 1; i++)
                    {
                        if (response[i].StartsWith(component))
                        {
                            componentExists = true;
                            break;
                        }
                    }
                    if (componentExists)
                    {
                        // Rewrites the file line by line to a .new file, appending ",time" to the
                        // component's row, then replaces the original. This turns each row into
                        // the component name followed by every recorded duration.
                        for (int i = 0; i < response.Count - 1; i++)
                        {
                            if (response[i].StartsWith(component))
                            {
                                RunCommand(@"echo """ + response[i] + "," + time + "\" >> /rw/firmware/updatetime.csv.new");
                            }
                            else
                            {
                                RunCommand(@"echo """ + response[i] + @""" >> /rw/firmware/updatetime.csv.new");
                            }
                        }
                        RunCommand(@"rm /rw/firmware/updatetime.csv ; mv /rw/firmware/updatetime.csv.new /rw/firmware/updatetime.csv ; echo $?");
                    }
                }
                if (!componentExists)
                {
                    RunCommand(@"echo """ + component + "," + time + "\" >> /rw/firmware/updatetime.csv");
                }
            }

            if (message.StartsWith("Updating") && !message.Contains("last"))
            {
                string progress = string.Empty;
                // Each of the 20 characters stands for 5 percent. At 42 percent, positions 0 to 8
                // (0 to 40 percent) are '#' and the remaining 11 are '-'.
                for (int i = 0; i < 20; i++)
                {
                    if ((i * 5) < percentage)
                    {
                        progress += "#";
                    }
                    else
                    {
                        progress += "-";
                    }
                }

                RunCommand(@"/tmp/tools/MvxLcdDemo -i -r 10 -p1 ""===== UPDATING =====" + "\" -p2 \"" + progress + "\"");
            }
            message = "[" + DateTime.Now.ToString(@"yyyy-MM-dd H:mm:ss") + "] " + message;

            // A negative percentToAdd, such as -1, is passed on unchanged so the receiver shows
            // the message without a percentage. Zero or positive values pass on the running total.
            int percent = percentToAdd >= 0 ? percentage : percentToAdd; // option for -1 to pass a message and not a percent.
            updateDelegate.Invoke(percent, message);
            logLocker.ExitWriteLock();
        }
    }
}
