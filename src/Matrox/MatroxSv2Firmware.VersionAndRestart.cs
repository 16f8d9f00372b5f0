/*
 * Reads the installed version of a firmware component and decides whether an update package needs
 * a reboot before its components can be applied. GetComponentVersion holds the component's group
 * lock while it reads the version in a way that depends on the component type: a version command
 * against the mounted partition, systemd state, a stored persistent value for an inactive system,
 * the partition size, or a network address. It retries until it gets a non-blank value.
 * ComponentRequiresRestart compares each component's partition with the root mount device and may
 * reorder the package's component list or set the next boot. It returns the index where its walk
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using static Matrox.MatroxSv2FirmwareComponents;

namespace Matrox
{
    public partial class MatroxSv2Firmware
    {
        /// <summary>
        /// currentVersion stays null when no attempt yields a non-blank value. The group lock is
        /// taken here and released only after the retry loop.
        /// </summary>
        public void GetComponentVersion(FirmwareComponent firmwareComponent, string devicePath, string rootMountDevice, out string currentVersion, bool checkSize = true)
        {
            currentVersion = null;

            LockItem(firmwareComponent.Group, true);

            // Assumes the HMC component is a ScriptComponent. Its Command is changed on the shared
            // component object, and the EndsWith check keeps repeated calls from appending the cut
            // filter twice; cut -c-11 keeps only the first 11 characters of each output line.
            if (DefaultHardwareRevision > -1 && firmwareComponent.Name == "HMC")
            {
                // Solution is to remove the FPGAEcoID from the following command output
                ScriptComponent component = (ScriptComponent)firmwareComponent;
                if (!component.Command.EndsWith(" | cut -c-11"))
                {
                    component.Command += " | cut -c-11";
                }
            }

            // Up to five attempts. Each failed attempt ends with a one-second sleep, so a
            // component that never reports waits about five seconds.
            int retryCount = 5;
            while (retryCount > 0)
            {
                if (firmwareComponent is FileSystemComponent || firmwareComponent is FileSystemImageComponent || firmwareComponent is ScriptComponent || firmwareComponent is ServiceComponent)
                {
                    string mountFolder = null;
                    // ScriptComponent and FileSystemImageComponent are cast to FileSystemComponent
                    // here, so they must derive from it. ServiceComponent gets no preferred mount
                    // folder.
                    if (firmwareComponent is FileSystemComponent || firmwareComponent is FileSystemImageComponent || firmwareComponent is ScriptComponent)
                    {
                        mountFolder = ((FileSystemComponent)firmwareComponent).MountFolder;
                    }
                    string mount = string.Empty;
                    // mount stays empty when the component has no Path. If the component's
                    // partition is the running root device, "/" is used without mounting.
                    // Otherwise the partition is mounted with a single attempt.
                    if (!string.IsNullOrWhiteSpace(firmwareComponent.Path))
                    {
                        if (rootMountDevice == devicePath + firmwareComponent.Path)
                        {
                            mount = "/";
                        }
                        else
                        {
                            mount = MountPartition(devicePath + firmwareComponent.Path, false, numberOfAttempts: 1, preferredMountFolder: mountFolder);
                        }
                    }

                    if (firmwareComponent is ServiceComponent)
                    {
                        // systemctl only reports the running system, so live service state is read
                        // only when the partition is the root.
                        if (mount == "/")
                        {
                            ServiceComponent serviceComponent = (ServiceComponent)firmwareComponent;

                            string serviceVersion = null;

                            List<string> output;
                            // Each service's first "Loaded:" line decides its state. If all
                            // services agree, that state is the result; any disagreement gives
                            // "unknown". For example, enabled then disabled gives "enable", then
                            // "unknown". A service with no Loaded line yields null, which also
                            // counts as a disagreement after the first service.
                            foreach (string serviceName in serviceComponent.ServiceNameList)
                            {
                                serviceVersion = null;
                                RunCommand("systemctl status " + serviceName, out output);
                                foreach (string outputLine in output)
                                {
                                    if (outputLine.Contains("Loaded:"))
                                    {
                                        // Masked is tested before disabled. Any other Loaded line,
                                        // recognised or not, is treated as enabled.
                                        if (outputLine.Contains("masked (/dev/null)"))
                                        {
                                            serviceVersion = "mask";
                                            break;
                                        }
                                        else if (outputLine.Contains("disabled; "))
                                        {
                                            serviceVersion = "disable";
                                            break;
                                        }
                                        else
                                        {
                                            serviceVersion = "enable";
                                            break;
                                        }
                                    }
                                }

                                if (string.IsNullOrWhiteSpace(currentVersion))
                                {
                                    currentVersion = serviceVersion;
                                }
                                else if (currentVersion != serviceVersion)
                                {
                                    currentVersion = "unknown";
                                }
                            }
                        }
                        else
                        {
                            // Can't get version on inactive OS from systemctl
                            // Retrieve from persistent info
                            string serviceVersion = DevicePersistentInfo.GetValueFromCombinedPersistentInfo(firmwareComponent.Name, null);
                            if (!string.IsNullOrWhiteSpace(serviceVersion))
                            {
                                currentVersion = serviceVersion;
                            }
                        }
                    }
                    else
                    {
                        FileSystemComponent fileSystemComponent = (FileSystemComponent)firmwareComponent;
                        string command = ReplaceCommandVariables(fileSystemComponent.VersionCommand, mount, SourceFolder);
                        // rpm queries the package database of the running system, so a non-root
                        // partition falls back to the stored persistent value.
                        if (command.StartsWith("rpm") && mount != "/")
                        {
                            // RPM not available on inactive filesystem
                            string rpmVersion = DevicePersistentInfo.GetValueFromCombinedPersistentInfo(firmwareComponent.Name, null);
                            if (!string.IsNullOrWhiteSpace(rpmVersion))
                            {
                                currentVersion = rpmVersion;
                            }
                        }
                        else
                        {
                            List<string> output;
                            bool checkVersion = true;

                            // Backups are made only for image components and
                            // READ_WRITE_FILE_SYSTEM, and only when the partition is mounted. The
                            // archive is named after the serial number and component name.
                            if (BackupDuringDetection && !string.IsNullOrWhiteSpace(mount))
                            {
                                if (firmwareComponent is FileSystemImageComponent || firmwareComponent.Name.ToUpper() == "READ_WRITE_FILE_SYSTEM")
                                {
                                    string backupFile = "/tmp/firmwareupdate/" + ProductInformation.SerialNumber + "-" + firmwareComponent.Name + ".tar.gz";
                                    // "ls …; echo $?" prints ls's exit status, so "0" means the
                                    // archive already exists and is not rebuilt.
                                    RunCommand("ls " + backupFile + " >& /dev/null; echo $?", out output);
                                    if (output[0] != "0")
                                    {
                                        string exclude = string.Empty;

                                        // When archiving the live root, pseudo and mount folders
                                        // are kept out through a tar -X list. The list is deleted
                                        // first so entries don't pile up across calls. The -X flag
                                        // is added only if at least one of those folders exists.
                                        if (mount == "/")
                                        {
                                            RunCommand("rm -f /tmp/exclude.txt");
                                            List<string> foldersToExclude = new List<string>() { "dev", "media", "mnt", "proc", "run", "rw", "sys", "tmp" };

                                            foreach (string folder in foldersToExclude)
                                            {
                                                RunCommand("ls " + mount + "/" + folder + " >& /dev/null; echo $?", out output);
                                                if (output[0] == "0")
                                                {
                                                    RunCommand("echo \"" + folder + "/*\" >> /tmp/exclude.txt");
                                                    exclude = "-X /tmp/exclude.txt ";
                                                }
                                            }
                                        }

                                        // tar runs from inside the mount point and archives "./".
                                        // Its echoed status is not checked.
                                        RunCommand("cd " + mount + " ; tar " + exclude + "-zcvf " + backupFile + " ./ ; echo $?", out output);
                                    }
                                }
                            }

                            if (firmwareComponent is FileSystemImageComponent)
                            {
                                FileSystemImageComponent fileSystemImageComponent = (FileSystemImageComponent)firmwareComponent;
                                if (checkSize)
                                {
                                    // du -sm gives megabytes, and cut at '/' keeps the number
                                    // before the path. If the contents are under 90% of
                                    // ExtractedSize (for example, below 900 for 1000), the version
                                    // is not read. currentVersion then stays null, so the whole
                                    // attempt, mount included, is retried.
                                    if (fileSystemImageComponent.ExtractedSize > 0 && !OnlyCheckFirmwareVersion)
                                    {
                                        RunCommand("du -sm " + mount + "/ 2> /dev/null | cut -f1 -d'/'", out output);

                                        long size = 0;
                                        if (output != null && output.Count > 0)
                                        {
                                            size = Convert.ToInt64(output[0].Trim());
                                        }

                                        if (size < fileSystemImageComponent.ExtractedSize * 0.9)
                                        {
                                            checkVersion = false;
                                        }
                                    }
                                }

                                // With rebranding enabled, the standard file system's version is
                                // never read, so it also ends up null after every retry.
                                if (ModifyParFileRebrand && fileSystemImageComponent.Name == "STANDARD_FILE_SYSTEM")
                                {
                                    checkVersion = false;
                                }
                            }
                            if (checkVersion)
                            {
                                RunCommand(command, out output);
                                // A single line or a blank first line from an FPGA version command
                                // sets updateFpgaBeforePmc.
                                if (output.Count == 1 || string.IsNullOrWhiteSpace(output[0]))
                                {
                                    if (firmwareComponent.Name.Contains("FPGA"))
                                    {
                                        updateFpgaBeforePmc = true;
                                    }
                                }

                                // The last output line is treated as the command's exit status.
                                // For example, ["1.2.3", "0"] gives "1.2.3".
                                if (output[output.Count - 1] == "0")
                                {

                                    // For EDID parts other than EDID and EDID_MICROCONTROLLER, a
                                    // first line of "0" is mapped to the first expected version in
                                    // VersionList. Any other first line gives "Unknown".
                                    if (firmwareComponent.Name.Contains("EDID") && firmwareComponent.Name != "EDID_MICROCONTROLLER" && firmwareComponent.Name != "EDID")
                                    {
                                        // EDID microcontroller software, FPGA, and flash version can't be detected but version command will now return 0 if command does not work instead of 2
                                        currentVersion = output[0] == "0" ? firmwareComponent.VersionList[0] : "Unknown";
                                    }
                                    else
                                    {
                                        currentVersion = output[0];
                                    }
                                }
                                else
                                {
                                    // Alternate method of retreiving version (used on older firmware)
                                    // These are generally a file that is copied to a concrete system in which case mount point of the partition where it is should be passed
                                    if (!string.IsNullOrWhiteSpace(fileSystemComponent.LegacyVersionCommand))
                                    {
                                        // %tools% is always substituted, but %mount% only when a
                                        // partition was mounted. A failing legacy command leaves
                                        // currentVersion null for this attempt.
                                        string legacyCommand = fileSystemComponent.LegacyVersionCommand.Replace("%tools%", ToolsFolder);
                                        if (!string.IsNullOrWhiteSpace(mount))
                                        {
                                            legacyCommand = legacyCommand.Replace("%mount%", mount);
                                        }
                                        RunCommand(legacyCommand, out output);
                                        if (output[output.Count - 1] == "0")
                                        {
                                            currentVersion = output[0];
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (firmwareComponent is PartitionInformation)
                {
                    // For partitions, the version is the partition size. A leading "+" in the
                    // expected version means a minimum. For example, with "+500", a size of 600
                    // reports "+500" so it matches, while 400 reports "400"; a size of exactly 500
                    // also reports "500".
                    int partitionSize = GetPartitionSize(devicePath, firmwareComponent.Path);

                    if (firmwareComponent.VersionList[0].StartsWith("+"))
                    {
                        int minimumSize = Convert.ToInt32(firmwareComponent.VersionList[0].Substring(1));
                        if (partitionSize > minimumSize)
                        {
                            currentVersion = firmwareComponent.VersionList[0];
                        }
                        else
                        {
                            currentVersion = partitionSize.ToString();
                        }
                    }
                    else
                    {
                        currentVersion = partitionSize.ToString();
                    }
                }
                else if (firmwareComponent is NetworkAddress)
                {
                    NetworkAddress networkAddress = (NetworkAddress)firmwareComponent;
                    // GetNetworkAddress fills CurrentAddress on the component, and that value
                    // becomes the version.
                    GetNetworkAddress(networkAddress);
                    currentVersion = networkAddress.CurrentAddress;
                }

                // A component of none of the handled types never gets a value, so it runs through
                // all five attempts and returns null.
                if (!string.IsNullOrWhiteSpace(currentVersion))
                {
                    break;
                }
                retryCount--;
                RunCommand("echo Getting Version");
                RunCommand("sleep 1");
            }

            LockItem(firmwareComponent.Group, false);
        }
        
        /// <summary>
        /// Returns 1 for an empty list. Otherwise it returns the index at which the walk stopped,
        /// or the list count if no component stopped it. The list and DevicePath in fileContents
        /// are changed in place.
        /// </summary>
        public int ComponentRequiresRestart(UpdatePackageContents fileContents, bool localUpdaterProcess)
        {
            if (fileContents.FirmwareComponentList.Count == 0)
            {
                return 1;
            }

            bool found = false;

            string rootMountDevice = GetRootMountDevice();

            // Rewrites the package's mmcblk0/mmcblk1 device path to the device the system actually
            // booted from, so the root comparisons below match.
            if (rootMountDevice.Contains("mmcblk1"))
            {
                fileContents.DevicePath = fileContents.DevicePath.Replace("mmcblk0", "mmcblk1");
            }
            else
            {
                fileContents.DevicePath = fileContents.DevicePath.Replace("mmcblk1", "mmcblk0");
            }

            int componentNumber = 0;
            for (; !found && componentNumber < fileContents.FirmwareComponentList.Count; componentNumber++)
            {
                FirmwareComponent component = fileContents.FirmwareComponentList[componentNumber];

                // If a component requires a reboot, the next component must also require a reboot
                // Note that this is a backup, this is also validated in firmware version file with RebootRequired="true"
                if (component.RebootAfterUpdate && componentNumber < fileContents.FirmwareComponentList.Count - 1)
                {
                    // The last component has no successor, so its RebootAfterUpdate flag is not
                    // propagated.
                    fileContents.FirmwareComponentList[componentNumber + 1].RebootRequired = true;
                }

                bool mustRestart = false;
                bool restartOnCurrentBoot = false;

                // A component that must not be updated on the running boot needs a restart when
                // its partition is the root. restartOnCurrentBoot becomes true unless Path ends in
                // "1" (for example, "p2" gives true and "p1" gives false).
                if (component.MustUpdateWhileNotCurrentBoot || component is FileSystemImageComponent)
                {
                    // If updating active boot folder, update cannot be done on the active boot, update must be done on a non active boot
                    if (rootMountDevice == fileContents.DevicePath + component.Path)
                    {
                        mustRestart = true;
                        restartOnCurrentBoot = !component.Path.EndsWith("1");
                    }
                }
                // && binds tighter than ||, so service and SMART components need a non-negative
                // DefaultHardwareRevision, while MustUpdateWhileCurrentBoot applies on its own.
                // Here a partition other than the root forces the restart, and the flag is the
                // opposite of the previous block.
                if (component.MustUpdateWhileCurrentBoot || (component is ServiceComponent || component.Name == "SMART") && DefaultHardwareRevision > -1)
                {
                    // If updating inactive boot folder, update must be done on the active boot (on another partition if necessary)
                    if (rootMountDevice != fileContents.DevicePath + component.Path)
                    {
                        mustRestart = true;
                        restartOnCurrentBoot = component.Path.EndsWith("1");
                    }
                }

                if (mustRestart)
                {
                    // If a component can be performed later, and some component cannot be performed later, perform the later one last;
                    // a component that must run after this one does not count, since it could not be kept ahead of it
                    bool restartLater = false;
                    // A deferrable component is only moved to the end when some later component is
                    // not deferrable and is not one of those required after it. Otherwise there is
                    // nothing to put ahead of it.
                    if (component.CanBePerformedLater)
                    {
                        for (int checkComponent = componentNumber + 1; checkComponent < fileContents.FirmwareComponentList.Count; checkComponent++)
                        {
                            if (!fileContents.FirmwareComponentList[checkComponent].CanBePerformedLater && !component.RequiredAfterList.Contains(fileContents.FirmwareComponentList[checkComponent].Name))
                            {
                                restartLater = true;
                                break;
                            }
                        }
                    }

                    if (restartLater)
                    {
                        ProgressReport(-1, GetResource("UpdateComponentLast").Replace("%name%", component.FriendlyName), true);
                        // Moving the component to the end shifts the next one into this index, and
                        // the decrement makes the for loop's increment revisit the same index.
                        fileContents.FirmwareComponentList.RemoveAt(componentNumber);
                        fileContents.FirmwareComponentList.Add(component);
                        componentNumber--;

                        foreach (string componentName in component.RequiredAfterList)
                        {
                            // Each required-after component found by name is moved to the end,
                            // after the deferred component and in RequiredAfterList order. Only
                            // the first match of each name is moved.
                            for (int requiredComponentNumber = 0; requiredComponentNumber < fileContents.FirmwareComponentList.Count; requiredComponentNumber++)
                            {
                                if (fileContents.FirmwareComponentList[requiredComponentNumber].Name == componentName)
                                {
                                    FirmwareComponent requiredComponent = fileContents.FirmwareComponentList[requiredComponentNumber];
                                    fileContents.FirmwareComponentList.RemoveAt(requiredComponentNumber);
                                    fileContents.FirmwareComponentList.Add(requiredComponent);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // If the component must be performed on this boot, and on the root partition, reboot and perform component on next boot
                        if (componentNumber == 0)
                        {
                            // Only when the blocking component is first is the user told and the
                            // next boot set. Otherwise the walk just stops so the earlier
                            // components can be applied first.
                            ProgressReport(-1, GetResource("MustRebootToUpdateComponent").Replace("%name%", component.FriendlyName), true);
                            SetNextBoot(restartOnCurrentBoot, localUpdaterProcess, fileContents);
                        }
                        found = true;
                        break;
                    }
                }
                if (component.RebootRequired)
                {
                    // A component that needs a reboot and is not first stops the walk at its
                    // index. When it is first, the message is shown without calling SetNextBoot,
                    // and 0 is returned.
                    if (componentNumber != 0)
                    {
                        break;
                    }
                    
                    ProgressReport(-1, GetResource("MustRebootToUpdateComponent").Replace("%name%", component.FriendlyName), true);
                    break;
                }
            }
            // Note that even if no reboot performed, the function will return a non zero number if the first firmware component requires it
            return componentNumber;
        }
    }
}
