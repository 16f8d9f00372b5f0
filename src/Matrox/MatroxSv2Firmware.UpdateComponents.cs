/*
 * Applies the components selected in a firmware update package to a device's boot drive, one after
 * another, by running shell commands on the target. UpdateComponents splits 100 progress points
 * among the components by weight, hands the list to UpdateComponentsThread, commits the persistent
 * device info, and then turns the componentInstallFailed field and each component's Completed and
 * RebootRequired flags into an UpdateReturnState and an update register value.
 * UpdateComponentsThread retries each component until its version check passes, for at most three
 * tries, and dispatches on the component type. Files, images, scripts, services and RPM packages
 * are handled inline, partitions go to CreatePartition, and network addresses go to the SysVinit
 * or systemd writers. RunRpmCommand stops waiting on any rpm call after about two minutes, and a
 * /rw/boot/rpm marker file lets an install that outlasts it ask for one reboot before it is
 * declared failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace Matrox
{
    /// <summary>
    /// Class to manage SV2 firmware updates.
    /// </summary>
    public partial class MatroxSv2Firmware
    {
        /// <summary>
        /// Update the components that CanUpdate left selected in the update package.
        /// </summary>
        /// <param name="fileContents">Firmware update package structure, as CanUpdate left it.</param>
        /// <returns>Returns one of the UpdateReturnState.</returns>
        public UpdateReturnState UpdateComponents(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents)
        {
            // The package is kept in a field because UpdateComponentsThread passes that field to
            // SetNextBoot for the SMART script. The failure flag and the progress value are reset
            // so a previous run cannot leak into this result.
            this.fileContents = fileContents;
            componentInstallFailed = false;
            percentage = 0;

            // The sum of all weights is the denominator for each component's share of the 100
            // progress points.
            int totalWeight = 0;
            foreach (MatroxSv2FirmwareComponents.FirmwareComponent component in fileContents.FirmwareComponentList)
            {
                totalWeight += component.Weight;
            }
            int remainingPercentage = 100;
            for (int componentIndex = 0; componentIndex < fileContents.FirmwareComponentList.Count; componentIndex++)
            {
                MatroxSv2FirmwareComponents.FirmwareComponent component = fileContents.FirmwareComponentList[componentIndex];
                // Every component except the last gets 100 * Weight / totalWeight by integer
                // division, and the last one takes whatever is left, so the shares add up to
                // exactly 100. Example: three components of weight 1 give 33, 33 and 100 - 66 =
                // 34.
                component.Percentage = componentIndex < fileContents.FirmwareComponentList.Count - 1 ? 100 * component.Weight / totalWeight : remainingPercentage;
                remainingPercentage -= component.Percentage;
            }

            bool rebootToContinue;
            // Runs synchronously on the calling thread. rebootToContinue comes back true when a
            // partition change needs a reboot before the remaining components can run.
            UpdateComponentsThread(fileContents.FirmwareComponentList, fileContents.DevicePath, GetRootMountDevice(), out rebootToContinue);
            // Commits the DevicePersistentInfo changes made during the run, including entries
            // removed through DeleteComponentEntry, whether or not the run succeeded.
            DevicePersistentInfo.CommitChangesToFile(fileContents.DevicePath);

            UpdateReturnState result = UpdateReturnState.Success;
            if (componentInstallFailed)
            {
                result = UpdateReturnState.DeviceCannotBeUpdated;
            }
            else
            {
                // A reboot request wins. The scan stops at the first component if rebootToContinue
                // is set, or at the first incomplete component that needs a reboot. An incomplete
                // component without that flag sets DeviceCannotBeUpdated, but the scan goes on, so
                // a later component that needs a reboot can still change the result to
                // RequiresRestartToContinue. An empty list leaves Success.
                foreach (MatroxSv2FirmwareComponents.FirmwareComponent component in fileContents.FirmwareComponentList)
                {
                    if (rebootToContinue || (!component.Completed && component.RebootRequired))
                    {
                        result = UpdateReturnState.RequiresRestartToContinue;
                        break;
                    }
                    if (!component.Completed)
                    {
                        result = UpdateReturnState.DeviceCannotBeUpdated;
                    }
                }
            }

            // Success records 100 percent. Any other result records the current value of the
            // percentage field, which is how far the run got.
            if (result == UpdateReturnState.Success)
            {
                SetUpdateRegister(UpdateRegisterState.UpdateComplete, 100);
            }
            else
            {
                SetUpdateRegister(UpdateRegisterState.UpdateFailed, percentage);
            }
            return result;
        }

        /// <summary>
        /// Update the provided sorted list of selected components.
        /// </summary>
        /// <param name="componentList">List of components to update.</param>
        /// <param name="devicePath">Device path on SV2 target of the boot drive to update (i.e.: /dev/mmcblk0, /dev/sda).</param>
        /// <param name="rootMountDevice">Root drive description (i.e.: /dev/mmcblk0p1, /tmp/mmcblk0p2, /tmp/sda2.</param>
        /// <param name="rebootToContinue">Output parameter set to true if a partition has been modified and reboot is required to take effect for update to continue.</param>
        private void UpdateComponentsThread(List<MatroxSv2FirmwareComponents.FirmwareComponent> componentList, string devicePath, string rootMountDevice, out bool rebootToContinue)
        {
            // Stays false unless CreatePartition sets it. Once it is true, the outer loop ends
            // after the current component's post-processing.
            rebootToContinue = false;

            for (int componentIndex = 0; componentIndex < componentList.Count; componentIndex++)
            {
                MatroxSv2FirmwareComponents.FirmwareComponent component = componentList[componentIndex];
                // Start time for the duration shown in the completion message.
                DateTime componentUpdateStart = DateTime.Now;
                // Holds one of three values: the version read from the device, string.Empty after
                // a successful tar extraction, or "error" after a failed one. The "error" value
                // stops the validation step from reading the version back.
                string matchingComponentVersion = null;
                // Counts failed version checks for this component. The third failure ends the
                // retries.
                int updateAttemptCount = 0;
                string localMountPath = null;
                List<string> response = null;
                bool componentUpdateSuccess = false;
                // This field is reset for each component. Only network address components whose
                // name lacks "eth" set it, and then it skips both the validation step and the
                // version cache update.
                immediateAddressChange = false;

                // While components of group "SV2" are applied with progress display enabled,
                // updatingSv2Components is raised under the write lock of registerAccessLocker. It
                // is lowered after the component finishes, once the progress display process has
                // been killed.
                if ((sv2DisplayProgress) && (component.Group == "SV2"))
                {
                    registerAccessLocker.EnterWriteLock();
                    updatingSv2Components = true;
                    registerAccessLocker.ExitWriteLock();
                }

                // Each pass repeats the whole sequence: pre-check, copy, apply and verify. The
                // loop ends when the version check passes, or through break or return.
                do
                {
                    // Unless all selected components are forced, the version of HMC,
                    // PRODUCTION_PARAMETERS and any component with an unknown version is read
                    // first. If the device already has the requested version, break skips the
                    // update and goes straight to post-processing, which still marks the component
                    // Completed. componentUpdateSuccess stays false in that case.
                    if (!updateAllSelectedComponents)
                    {
                        if (component.Name == "HMC" || component.Name == PRODUCTION_PARAMETERS || component.UnknownVersionDetected)
                        {
                            // Verify if we need to update the component, or if it is already updated to requested version.
                            GetComponentVersion(component, devicePath, rootMountDevice, out matchingComponentVersion, true);
                            // UnknownVersionDetected is cleared once the version has been read, so
                            // a retry of this component repeats the pre-check only for HMC or
                            // PRODUCTION_PARAMETERS.
                            component.UnknownVersionDetected = false;
                            if (MatroxSv2FirmwareComponents.ComponentVersionMatch(component, matchingComponentVersion)) break;
                        }
                    }

                    // Files are transferred only when a copy delegate exists and the update file
                    // name is non-blank and contains no space. The name is used unquoted in the
                    // shell commands below.
                    if ((copyFilesDelegate != null) && (!string.IsNullOrWhiteSpace(component.UpdateFileName)) && (!component.UpdateFileName.Contains(" ")))
                    {
                        #region "Verify if components must be updated and if so copy their files to target SV2"
                        // Starts false, so a missing file is always copied. It becomes true when
                        // the last line of the listing response is "0", and is cleared again if
                        // either check disagrees. With no MD5 and no positive Size, an existing
                        // file is kept without checks.
                        bool keepExistingUpdateFile = false;
                        RunCommand("ls -l " + SourceFolder + component.UpdateFileName, out response);
                        if (response[response.Count - 1] == "0")
                        {
                            keepExistingUpdateFile = true;
                            if ((!string.IsNullOrWhiteSpace(component.UpdateFileMD5)) || (component.Size > 0))
                            {
                                // We have the current file, but is it possibly corrupted? Check MD5 and file size
                                if (!string.IsNullOrWhiteSpace(component.UpdateFileMD5))
                                {
                                    // cut keeps only the hash field of the md5sum output, so the
                                    // first response line is the bare hash.
                                    RunCommand("/usr/bin/md5sum " + SourceFolder + component.UpdateFileName + " | cut -f1 -d' '", out response);
                                    if (component.UpdateFileMD5 != response[0]) keepExistingUpdateFile = false;
                                }

                                if (component.Size > 0)
                                {
                                    RunCommand("ls -l " + SourceFolder + component.UpdateFileName, out response);
                                    // Splitting the ls -l line on spaces, with empty entries
                                    // removed, puts the byte size at index 4, after permissions,
                                    // links, owner and group.
                                    string[] lsResult = response[0].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                    if (component.Size.ToString() != lsResult[4]) keepExistingUpdateFile = false;
                                }
                            }
                        }
                        if (!keepExistingUpdateFile)
                        {
                            // Copies the update file to the target through the delegate supplied
                            // to this class.
                            copyFilesDelegate(component, false, false);
                        }
                        #endregion
                    }

                    // For components whose update causes a reboot, the version cache and
                    // persistent info are written before applying. They use the requested
                    // VersionList[0] rather than a version read back afterwards.
                    if (component.UpdateCausesReboot)
                    {
                        UpdateComponentVersionCacheFile(component, component.VersionList[0], false);
                        DevicePersistentInfo.CommitChangesToFile(devicePath);

                        // Set components to update
                        RunCommand("ls /rw/firmware/cl >& /dev/null ; echo $?", out response);
                        // When /rw/firmware/cl exists, it and ct are removed, and cl is rebuilt
                        // from the saved response without this component's name and without "0"
                        // lines. ct then gets the number of names kept. When no names are kept,
                        // /rw/firmware/go and /rw/boot/mm are removed instead. Example: if cl
                        // holds A and B and this component is B, cl becomes A and ct becomes 1.
                        if (response[0] == "0")
                        {
                            RunCommand("cat /rw/firmware/cl", out response);
                            RunCommand("rm /rw/firmware/cl ; rm /rw/firmware/ct");
                            int componentToUpdateCount = 0;

                            foreach (string componentToUpdate in response)
                            {
                                if ((componentToUpdate != "0") && (componentToUpdate != component.Name))
                                {
                                    RunCommand("echo \"" + componentToUpdate + "\" >> /rw/firmware/cl");
                                    componentToUpdateCount++;
                                }
                            }

                            if (componentToUpdateCount > 0)
                            {
                                RunCommand("echo \"" + componentToUpdateCount + "\" > /rw/firmware/ct");
                            }
                            else
                            {
                                RunCommand("rm /rw/firmware/go");
                                RunCommand("rm /rw/boot/mm");
                            }
                        }

                        // Flush disk caches before rebooting
                        RunCommand("sync");
                    }

                    // Scripts, services, file system trees and file system images share the
                    // mounting, the chroot setup and the final sync. Partitions and network
                    // addresses are handled in the branches further down.
                    if ((component is MatroxSv2FirmwareComponents.FileSystemImageComponent) ||
                        (component is MatroxSv2FirmwareComponents.FileSystemComponent) ||
                        (component is MatroxSv2FirmwareComponents.ScriptComponent) ||
                        (component is MatroxSv2FirmwareComponents.ServiceComponent))
                    {
                        #region "Script or filesystem component processing"
                        ProgressReport(-1, GetResource("UpdatingComponent").Replace("%name%", component.FriendlyName), true);

                        if ((component is MatroxSv2FirmwareComponents.FileSystemComponent) || (component is MatroxSv2FirmwareComponents.FileSystemImageComponent))
                        {
                            // Image components are cast to FileSystemComponent here, so this cast
                            // relies on the image type deriving from it.
                            MatroxSv2FirmwareComponents.FileSystemComponent fsComponent = (MatroxSv2FirmwareComponents.FileSystemComponent)component;

                            // Before any formatting, preserved files are copied to
                            // /tmp/preservedFile0, /tmp/preservedFile1 and so on, in list order,
                            // with %mount% replaced by the mount path. The tar branch below
                            // restores them by the same index. cp -d copies symbolic links as
                            // links.
                            if (fsComponent.FilesToPreserveList.Count > 0)
                            {
                                // There are files to preserve for this partition component
                                // Copy the files to the temporary folder
                                localMountPath = MountPartition(devicePath + component.Path, true, 3, fsComponent.MountFolder);
                                if (!string.IsNullOrWhiteSpace(localMountPath))
                                {
                                    int fileIndex = 0;
                                    foreach (string fileName in fsComponent.FilesToPreserveList)
                                    {
                                        RunCommand("cp -d " + fileName.Replace("%mount%", localMountPath) + " /tmp/preservedFile" + fileIndex);
                                        fileIndex++;
                                    }
                                }
                            }
                        }

                        // Image components get a fresh ext4 file system: the partition is
                        // dismounted, then mkfs.ext4 runs with yes answering its prompts. If mkfs
                        // reports a non-zero status and the partition is not the running root, the
                        // partition is mounted and emptied with rm -rf instead.
                        if (component is MatroxSv2FirmwareComponents.FileSystemImageComponent)
                        {
                            // Format partition in its entirety
                            DismountPartition(devicePath + component.Path, 99999999);

                            RunCommand("yes | mkfs.ext4 " + devicePath + component.Path + " ; echo $?", out response);

                            if ((response[response.Count - 1] != "0") &&            // Trap the strange case currently observed with eMMC and partitions (no formatting seems to occur)
                                (rootMountDevice != (devicePath + component.Path)))  // Exception: never delete root device content.
                            {
                                // We need to delete the content of the file system
                                localMountPath = MountPartition(devicePath + component.Path, true, 3, ((MatroxSv2FirmwareComponents.FileSystemComponent)component).MountFolder);
                                if (!string.IsNullOrWhiteSpace(localMountPath))
                                {
                                    RunCommand("rm -rf " + localMountPath + "/");
                                }
                            }
                        }

                        // The partition is mounted unless the component is marked
                        // MustUpdateWhileNotCurrentBoot and is not signed. If the mount fails, the
                        // method returns without setting Completed or componentInstallFailed.
                        // UpdateComponents then reports DeviceCannotBeUpdated unless a reboot is
                        // pending.
                        if (!string.IsNullOrWhiteSpace(component.Path))
                        {
                            if ((!component.MustUpdateWhileNotCurrentBoot) || (component.Sign))
                            {
                                string localMountFolder = null;     // A null string will use Guid folder convention if component doesn't mount to /
                                // A ServiceComponent passes a null folder. Every other type passes
                                // the MountFolder of its FileSystemComponent form.
                                if (!(component is MatroxSv2FirmwareComponents.ServiceComponent))
                                    localMountFolder = ((MatroxSv2FirmwareComponents.FileSystemComponent)component).MountFolder;

                                localMountPath = MountPartition(devicePath + component.Path, true, 3, localMountFolder);
                                if (string.IsNullOrWhiteSpace(localMountPath))
                                {
                                    ProgressReport(-1, GetResource("ErrorMountFailed").Replace("%path%", (devicePath + component.Path)) + GetResource("ErrorUpdateCannotProceed"), true);
                                    return;
                                }
                            }
                        }


                        string chrootCommand = string.Empty;
                        // Commands run inside the mounted partition through chroot only when it is
                        // not mounted at / and DefaultHardwareRevision is -1. Otherwise
                        // chrootCommand stays empty and commands run on the live system.
                        if ((localMountPath != "/") && (DefaultHardwareRevision == -1))
                        {
                            chrootCommand = "chroot " + localMountPath + " ";
                        }

                        if (component is MatroxSv2FirmwareComponents.ScriptComponent)
                        {
                            // Signing initialises the native library and reads the OTP data. Only
                            // when that read returns 0 is the update file signed into
                            // <mount>/usr/share/sv2/. SecureHMC_Cleanup runs whether or not the
                            // read succeeded. Paths are passed as NUL-terminated char arrays.
                            if (component.Sign)
                            {
                                Sv2Updater.NativeMethods.SecureHMC_Init();
                                Sv2Updater.NativeMethods.Mlu_OtpData otpData = new Sv2Updater.NativeMethods.Mlu_OtpData();
                                if (Sv2Updater.NativeMethods.UpdateServer_GetOtpData(otpData) == 0)
                                {
                                    string folderPath = localMountPath + "/usr/share/sv2/";
                                    RunCommand("mkdir " + folderPath, out response);
                                    Sv2Updater.NativeMethods.UpdateServer_SignFirmware((SourceFolder + component.UpdateFileName + "\0").ToCharArray(), otpData, (folderPath + "\0").ToCharArray());
                                }
                                Sv2Updater.NativeMethods.SecureHMC_Cleanup();
                            }

                            if (!string.IsNullOrWhiteSpace(component.UpdateFileName)) RunCommand("/bin/chmod +x " + SourceFolder + component.UpdateFileName);
                            // SMART with chroot: partition p2 of the device is mounted at /rw, and
                            // its firmware/new/ folder becomes %source%. If that mount fails, the
                            // /rw/boot/rpm marker is created and synced, RebootRequired is set and
                            // the method returns. UpdateComponents then answers
                            // RequiresRestartToContinue.
                            if ((component.Name == "SMART") && (!string.IsNullOrWhiteSpace(chrootCommand)))
                            {
                                string deviceMountPoint = MountPartition(devicePath + "p2", true, 3, "/rw");
                                if (!filesCopiedLocally) SetNextBoot(true, true, fileContents);
                                if (string.IsNullOrWhiteSpace(deviceMountPoint))
                                {
                                    RunCommand("touch /rw/boot/rpm ; sync");
                                    component.RebootRequired = true;
                                    return;
                                }
                                // The bind mounts must exist before the chrooted command runs.
                                // MountForChroot creates them only once per instance.
                                MountForChroot(localMountPath);

                                // Install smart components
                                string command = ReplaceCommandVariables(((MatroxSv2FirmwareComponents.ScriptComponent)component).Command, localMountPath, (deviceMountPoint + "/firmware/new/"));
                                RunCommand(chrootCommand + command, out response);
                            }
                            else
                            {
                                // Regular script
                                string command = ReplaceCommandVariables(((MatroxSv2FirmwareComponents.ScriptComponent)component).Command, localMountPath, SourceFolder);
                                // Regular scripts run on the live system, without chroot. %source%
                                // points at SourceFolder and %mount% at the mount path.
                                RunCommand(command, out response);
                            }
                        }
                        else if (component is MatroxSv2FirmwareComponents.ServiceComponent)
                        {
                            // VersionList[0] holds the systemctl verb applied to each listed
                            // service. enable and disable are preceded by unmask, because systemd
                            // refuses to change a masked unit. Under chroot the change affects
                            // only the mounted system, so validation is skipped.
                            MatroxSv2FirmwareComponents.ServiceComponent serviceComponent = (MatroxSv2FirmwareComponents.ServiceComponent)component;
                            foreach (string serviceName in serviceComponent.ServiceNameList)
                            {
                                if ((serviceComponent.VersionList[0].ToLower() == "enable") ||
                                     (serviceComponent.VersionList[0].ToLower() == "disable"))
                                {
                                    RunCommand(chrootCommand + "systemctl unmask " + serviceName);
                                }

                                RunCommand(chrootCommand + "systemctl " + serviceComponent.VersionList[0].ToLower() + " " + serviceName);
                            }
                            if (!string.IsNullOrWhiteSpace(chrootCommand))
                            {
                                // Version will not be effective until part reboot - don't validate
                                component.SkipValidation = true;
                            }
                        }
                        else if (component.UpdateFileName.EndsWith(".tar.gz"))
                        {
                            // Extracts the archive over the mounted partition. -m sets the
                            // modification times of the extracted files to now instead of the
                            // archive's times. The preserved files are restored afterwards, so
                            // they overwrite any copies from the archive.
                            RunCommand("tar -v -m -zxf " + SourceFolder + component.UpdateFileName + " -C " + localMountPath + "/", out response);
                            if ((component is MatroxSv2FirmwareComponents.FileSystemComponent) || (component is MatroxSv2FirmwareComponents.FileSystemImageComponent))
                            {
                                MatroxSv2FirmwareComponents.FileSystemComponent fsComponent = (MatroxSv2FirmwareComponents.FileSystemComponent)component;

                                int fileIndex = 0;
                                foreach (string fileName in fsComponent.FilesToPreserveList)
                                {
                                    RunCommand("cp -d -f /tmp/preservedFile" + fileIndex + " " + fileName.Replace("%mount%", localMountPath));
                                    RunCommand("rm -f /tmp/preservedFile" + fileIndex);
                                    fileIndex++;
                                }
                            }

                            // The last response line decides the outcome: "0" gives an empty
                            // version and anything else gives "error". The validation step below
                            // checks for "error" before reading the version back.
                            if (response[response.Count - 1] == "0")
                                matchingComponentVersion = string.Empty;
                            else
                                matchingComponentVersion = "error";

                            // Applies to images on a partition whose path does not end in 2, while
                            // root is on an mmcblk0p partition. If /etc/device/info1.gg exists on
                            // the running system, all info?.gg files are copied into the new
                            // image.
                            if ((component is MatroxSv2FirmwareComponents.FileSystemImageComponent) && (!component.Path.EndsWith("2")) && rootMountDevice.Contains("mmcblk0p"))
                            {
                                RunCommand("ls /etc/device/info1.gg >& /dev/null 2> /dev/null ; echo $?", out response);
                                if (response[0] == "0")
                                {
                                    // If system has device info on flash (i.e.: flashable hard drive), ensure we preserve it
                                    RunCommand("mkdir -p " + localMountPath + "/etc/device/ ; cp /etc/device/info?.gg " + localMountPath + "/etc/device/ ; echo $?", out response);
                                }
                            }
                        }
                        else if (component.UpdateFileName.EndsWith(".rpm"))
                        {
                            // packageName comes from one of three sources: RpmPackageName as
                            // given, the file name when RpmInstalledFile is blank, or rpm -qf on
                            // RpmInstalledFile. In this branch updateNotNecessary true leads on to
                            // the install step further down. It stays false when an installed
                            // package could not be erased, and then the reboot-marker handling
                            // runs instead.
                            string packageName = null;
                            bool updateNotNecessary = false;

                            MatroxSv2FirmwareComponents.FileSystemComponent fsComponent = (MatroxSv2FirmwareComponents.FileSystemComponent)component;
                            if (string.IsNullOrWhiteSpace(fsComponent.RpmPackageName))
                            {
                                if (string.IsNullOrWhiteSpace(fsComponent.RpmInstalledFile))
                                {
                                    // Guess package name from RPM filename
                                    string[] rpmParsing = component.UpdateFileName.Split(new char[] { '-' });
                                    packageName = rpmParsing[0];
                                    int versionRPMParsingIndex = -1;

                                    // Look for version component.
                                    for (int i = 1; i < rpmParsing.Length; i++)
                                    {
                                        string[] versionSplit = rpmParsing[i].Split(new char[] { '.' });
                                        if (versionSplit.Length == 3)
                                        {
                                            bool allNumbers = true;
                                            foreach (string splitPart in versionSplit)
                                            {
                                                int intPart = 0;
                                                if (!int.TryParse(splitPart, out intPart))
                                                {
                                                    allNumbers = false;
                                                    break;
                                                }
                                            }
                                            if (allNumbers)
                                            {
                                                versionRPMParsingIndex = i;
                                                break;
                                            }
                                        }
                                    }

                                    // Build package name from other name components
                                    for (int i = 1; i < rpmParsing.Length; i++)
                                    {
                                        if (i == versionRPMParsingIndex)
                                            i++;
                                        else if (rpmParsing[i] != "pub.rpm")
                                        {
                                            packageName += "-" + rpmParsing[i];
                                            if (packageName.EndsWith(".rpm")) packageName = packageName.Substring(0, packageName.Length - 4);
                                        }
                                    }

                                    // One base name is mapped to a different installed package
                                    // name.
                                    if (packageName == "SoftwarePack") packageName = "Maevex2Pack";
                                }
                                else
                                {
                                    bool rebootInProgress = false;
                                    // Repeats the query until RunRpmCommand reports that it
                                    // finished within its wait. MountForChroot mounts only on its
                                    // first call, so repeating it costs nothing.
                                    while (!rebootInProgress)
                                    {
                                        if (!string.IsNullOrWhiteSpace(chrootCommand)) MountForChroot(localMountPath);

                                        // With file - verify if it already is installed.
                                        rebootInProgress = RunRpmCommand(chrootCommand + "rpm -qf " + fsComponent.RpmInstalledFile + " ; echo $?", out response);
                                    }
                                    // rpm -qf prints name-version-release.arch, so dropping the
                                    // last two dash-separated parts leaves the name. Example:
                                    // foo-bar-1.2.3-r0.arm gives foo-bar. If no package owns the
                                    // file, the query and erase are skipped and the install runs.
                                    if (response[response.Count - 1] == "0")
                                    {
                                        string[] rpmParsing = response[0].Split(new char[] { '-' });
                                        packageName = rpmParsing[0];
                                        for (int i = 1; i < (rpmParsing.Length - 2); i++)
                                        {
                                            packageName += "-" + rpmParsing[i];
                                        }
                                    }
                                    else
                                    {
                                        updateNotNecessary = true;
                                    }
                                }
                            }
                            else packageName = fsComponent.RpmPackageName;


                            if (!updateNotNecessary)
                            {
                                bool rebootInProgress = false;
                                if (!string.IsNullOrWhiteSpace(chrootCommand)) MountForChroot(localMountPath);

                                // The --queryformat output is discarded, and only the exit status
                                // is used. A non-zero status means the package is not installed,
                                // so the erase is skipped and the install runs.
                                while (!rebootInProgress)
                                {
                                    rebootInProgress = RunRpmCommand(chrootCommand + "rpm -q --queryformat %{version}-%{release}\\n " + packageName + " >& /dev/null ; echo $?", out response);
                                }

                                if (response[response.Count - 1] != "0")
                                {
                                    updateNotNecessary = true;
                                }
                            }

                            // An installed package is erased first with --nodeps. The && chain
                            // reads response only after RunRpmCommand finished, because response
                            // is null after a timeout. A successful erase leads on to the install.
                            if ((!updateNotNecessary) &&
                                (RunRpmCommand(chrootCommand + "rpm --nodeps -e " + packageName + " ; echo $?", out response)) &&
                                (response[response.Count - 1] == "0"))
                            {
                                updateNotNecessary = true;
                            }

                            if (updateNotNecessary)
                            {
                                // Partition p2 is mounted at /rw because under chroot the package
                                // is read from its firmware/new/ folder. Without chroot,
                                // SourceFolder is used. Only a timeout clears updateNotNecessary
                                // here.
                                string deviceMountPoint = MountPartition(devicePath + "p2", true, 3, "/rw");

                                if (!string.IsNullOrWhiteSpace(chrootCommand))
                                {
                                    MountForChroot(localMountPath);
                                }
                                if (!RunRpmCommand(chrootCommand + "rpm --nosignature --nodeps " + (string.IsNullOrWhiteSpace(fsComponent.RpmExtraParameters) ? string.Empty : fsComponent.RpmExtraParameters) + " -ivh " + (string.IsNullOrWhiteSpace(chrootCommand) ? SourceFolder : deviceMountPoint + "/firmware/new/") + component.UpdateFileName, out response))
                                {
                                    updateNotNecessary = false;
                                }
                            }

                            // A finished install removes the /rw/boot/rpm marker. Otherwise the
                            // marker decides: if it already exists from an earlier request, the
                            // install is declared failed and the run stops. If it does not exist,
                            // it is created and RebootRequired is set, so UpdateComponents asks
                            // for a restart.
                            if (updateNotNecessary)
                            {
                                RunCommand("rm /rw/boot/rpm");
                            }
                            else
                            {
                                RunCommand("ls /rw/boot/rpm>& /dev/null ; echo $?", out response);
                                if (response[response.Count - 1] == "0")
                                {
                                    componentInstallFailed = true;
                                    return;
                                }
                                else
                                {
                                    RunCommand("touch /rw/boot/rpm ; sync");
                                    component.RebootRequired = true;
                                    return;
                                }

                            }
                            // Under chroot the installed version is not read back, as with
                            // chrooted services.
                            if (!string.IsNullOrWhiteSpace(chrootCommand))
                            {
                                // Version will not be effective until part reboot - don't validate
                                component.SkipValidation = true;
                            }
                        }
                        // Flushes the changes made to the mounted partition to disk.
                        RunCommand("sync");
                        #endregion
                    }
                    else if (component is MatroxSv2FirmwareComponents.PartitionInformation)
                    {
                        #region "Partition component processing"
                        // CreatePartition may set rebootToContinue. The component loop then ends
                        // after this component's post-processing.
                        CreatePartition(devicePath, rootMountDevice, ref rebootToContinue, (MatroxSv2FirmwareComponents.PartitionInformation)component);
                        #endregion
                    }
                    else if (component is MatroxSv2FirmwareComponents.NetworkAddress)
                    {
                        #region "Address processing"
                        // Names without "eth" take effect immediately: their version is taken from
                        // VersionList[0] without validation, and the cache file is not updated. A
                        // missing MacAddress is looked up first, and the systemd writer uses it in
                        // the connman service name.
                        immediateAddressChange = !component.Name.Contains("eth");
                        ProgressReport(-1, GetResource("UpdatingComponent").Replace("%name%", component.FriendlyName), true);
                        MatroxSv2FirmwareComponents.NetworkAddress networkComponent = (MatroxSv2FirmwareComponents.NetworkAddress)component;
                        if (string.IsNullOrWhiteSpace(networkComponent.MacAddress))
                        {
                            GetNetworkAddress(networkComponent);
                        }

                        if (networkComponent.Name.StartsWith("eth"))
                        {
                            SetNetworkAddressSysVinit(networkComponent);
                        }
                        else
                        {
                            SetNetworkAddressSystemd(networkComponent);
                        }

                        #endregion
                    }

                    #region "Verification of component update completion / versions"
                    // The requested version is recorded as the installed one and the update counts
                    // as successful.
                    if ((component.SkipValidation) || (immediateAddressChange))
                    {
                        // Some components cannot be validated because they are partially updated even after a reboot, or because they are chrooted
                        // be it for various reasons. Skip this component's version validation
                        matchingComponentVersion = component.VersionList[0];
                        componentUpdateSuccess = true;
                    }
                    else
                    {
                        // The version is read back and compared with the requested one, and a
                        // failed check repeats the whole update. After three failures, an optional
                        // component reports the failure and moves on to post-processing. Any other
                        // component sets componentInstallFailed and ends the whole run.
                        if (matchingComponentVersion != "error")
                        {
                            // Something could have been changed if the folder was mounted - mustn't do this in case of an error, it would clear a properly formatted partition.
                            GetComponentVersion(component, devicePath, rootMountDevice, out matchingComponentVersion, true);
                        }
                        componentUpdateSuccess = MatroxSv2FirmwareComponents.ComponentVersionMatch(component, matchingComponentVersion);

                        if (!componentUpdateSuccess)
                        {
                            updateAttemptCount++;
                            if (updateAttemptCount > 2)
                            {
                                ProgressReport(component.Percentage, GetResource("ComponentUpdateFailed").Replace("%name%", component.FriendlyName), true);
                                if (component.ComponentImportance == MatroxSv2FirmwareComponents.Importance.Optional)
                                {
                                    // An optional component has failed new version verification (actually at least 3 consecutives times). Continue process with a message that says it failed.
                                    break;
                                }
                                else
                                {
                                    componentInstallFailed = true;
                                    return; // Cannot continue - one of the components has failed.
                                }
                            }
                        }
                    }
                    #endregion
                } while (!componentUpdateSuccess);

                #region "Post component-version verification processing"
                // Persistent entries listed in DeleteEntry are removed once the component is done,
                // including when it was skipped as already current.
                foreach (string deleteEntry in component.DeleteEntry)
                {
                    DevicePersistentInfo.DeleteComponentEntry(deleteEntry, devicePath);
                }

                TimeSpan updateTime = (DateTime.Now - componentUpdateStart);
                // The seconds shown are the elapsed whole seconds plus 2, reset to 2 when outside
                // 1 to 3600. Example: 41.7 s shows 43. A clock jump giving -10 s or 5000 s shows
                // 2.
                int displayedUpdateSeconds = ((int)updateTime.TotalSeconds) + 2;
                if ((displayedUpdateSeconds > 3600) || (displayedUpdateSeconds < 1)) displayedUpdateSeconds = 2; // This could occur after entering and updating the SMART component.

                // The progress display is killed and updatingSv2Components is lowered while the
                // write lock is held. The 2 second sleep inside the command also runs under the
                // lock.
                if ((sv2DisplayProgress) && (component.Group == "SV2"))
                {
                    registerAccessLocker.EnterWriteLock();
                    RunCommand("killall MtxProgressBarDisplay-NoDrv ; sleep 2");
                    updatingSv2Components = false;
                    registerAccessLocker.ExitWriteLock();
                }

                // Immediate address changes leave the version cache alone. Every other component
                // records matchingComponentVersion.
                if (!immediateAddressChange)
                {
                    UpdateComponentVersionCacheFile(component, matchingComponentVersion, false);
                }
                CheckForComponentChildren(componentList, devicePath, componentIndex, rootMountDevice, true, null);
                // The version is shown only after a passed check, only when it is longer than two
                // characters, and never for partitions. Otherwise the message has just the name
                // and the time. A component skipped as already current gets the shorter message
                // too, because componentUpdateSuccess is still false then.
                if ((componentUpdateSuccess) && (matchingComponentVersion.Length > 2) &&
                    (!(component is MatroxSv2FirmwareComponents.PartitionInformation)))  // Hide partition version if partition was just failry recently modified
                {
                    ProgressReport(component.Percentage, GetResource("ComponentUpdateCompleteVersion").Replace("%name%", component.FriendlyName).Replace("%version%", matchingComponentVersion).Replace("%seconds%", displayedUpdateSeconds.ToString()), true);
                }
                else
                {
                    ProgressReport(component.Percentage, GetResource("ComponentUpdateComplete").Replace("%name%", component.FriendlyName).Replace("%seconds%", displayedUpdateSeconds.ToString()), true);
                }

                // The update file is deleted only from a /tmp/ source folder. It is kept when it
                // is needed to read the version or is FirmwareUpdaterBackground.
                if ((SourceFolder.StartsWith("/tmp/")) && (!string.IsNullOrWhiteSpace(component.UpdateFileName)) && (!component.FileRequiredToGetVersion) && (component.UpdateFileName != FirmwareUpdaterBackground))
                {
                    RunCommand("rm -f " + SourceFolder + component.UpdateFileName);
                }
                // Completed is set even for an optional component that failed validation three
                // times. UpdateComponents treats every Completed component as done.
                component.Completed = true;

                // A partition change that needs a reboot stops the run here. Later components stay
                // incomplete, and UpdateComponents reports RequiresRestartToContinue.
                if (rebootToContinue) break;
                #endregion
            }
        }

        /// <summary>
        /// Command for specified software component with well-known variables replaced by actual resources.
        /// </summary>
        /// <param name="command">Input command.</param>
        /// <param name="deviceMountPoint">Device mount point.</param>
        /// <param name="sourceFolder">Source folder for update.</param>
        /// <returns>Input command with variables replaced by actual data</returns>
        private string ReplaceCommandVariables(string command, string deviceMountPoint, string sourceFolder)
        {
            // Replaces four tokens: %mount%, %source%, %tools% and %serialnumber%. Example:
            // "%source%setup.sh %mount%" with mount /tmp/p3 and source /tmp/fw/ becomes
            // "/tmp/fw/setup.sh /tmp/p3".
            return command.Replace("%mount%", deviceMountPoint).Replace("%source%", sourceFolder).Replace("%tools%", ToolsFolder).Replace("%serialnumber%", ProductInformation.SerialNumber);
        }

        /// <summary>
        /// Mounts /dev/ for chroot - only once per boot.
        /// </summary>
        /// <param name="deviceMountPoint">Device mount point.</param>
        private void MountForChroot(string deviceMountPoint)
        {
            // mountChrootComplete makes this a one-time step for the instance. The flag is set
            // even when DefaultHardwareRevision is not -1 and nothing was mounted. The mounts put
            // mmcblk0p2 at <mount>/rw and a fresh proc at <mount>/proc, and rbind /sys, /dev,
            // /run, /var/volatile and /tmp. Chrooted rpm and script commands therefore see the
            // host's devices and temporary files.
            if (!mountChrootComplete)
            {
                if (DefaultHardwareRevision == -1)
                {
                    RunCommand("mount /dev/mmcblk0p2 " + deviceMountPoint + "/rw/ ; mount -t proc proc " + deviceMountPoint + "/proc/ ; mount --rbind /sys " + deviceMountPoint + "/sys/ ; mount --rbind /dev " + deviceMountPoint + "/dev/ ; mount --rbind /run " + deviceMountPoint + "/run/ ; mount --rbind /var/volatile " + deviceMountPoint + "/var/volatile ; mount --rbind /tmp " + deviceMountPoint + "/tmp/");
                }
                mountChrootComplete = true;
            }
        }

        /// <summary>
        /// Verify if a chroot command requires a reboot.
        /// </summary>
        /// <returns>True if a reboot is required before proceeding.</returns>
        private bool RebootRequiredForChroot()
        {
            List<string> response = null;
            // The first response line is grep's exit status, "0" when a mount under
            // /tmp/mmcblk0p3/dev is present. The trailing echo 0 adds a second line.
            RunCommand("mount | grep '/tmp/mmcblk0p3/dev' >& /dev/null ; echo $? ; echo 0", out response);
            return response[0] == "0";
        }

        /// <summary>
        /// Run RPM command, asynchronously as could take a long time (usually because an initrd rebuild)
        /// </summary>
        /// <param name="command">Command to be executed</param>
        /// <param name="response">Response of the command: Only valid if RunRpmCommand returns true</param>
        /// <returns>If true, response is valid. If false, rebuild took too long a reboot should be performed.</returns>
        private bool RunRpmCommand(string command, out List<string> response)
        {
            List<string> responseCopy = null;
            bool responseValid = false;

            // The reason an rpm can fail is that an initramfs is generated after install which might take a very long time. Running the check asynchronously here allows for a contained reboot.
            Thread rpmThread = new Thread(new ThreadStart(() => { RunCommand(command, out responseCopy); }));
            rpmThread.Start();
            // Polls once per "sleep 1" command, up to 120 times. The wait is therefore at least
            // about two minutes, since each poll also starts a shell.
            int timeoutIterations = 120;

            while ((rpmThread.IsAlive) && (timeoutIterations > 0))
            {
                timeoutIterations--;
                RunCommand("sleep 1");
            }

            // If the worker is still running, it is aborted and the method returns false with a
            // null response. Callers must not read response in that case.
            if (rpmThread.IsAlive)
            {
                // Reboot will occur, rpm thread still waiting.

                rpmThread.Abort();
                response = null;
            }
            else
            {
                // The rpm thread ended without aborting, response will be valid.
                response = responseCopy;
                responseValid = true;
            }

            return responseValid;
        }

        /// <summary>
        /// Set network address in System V Init systems.
        /// </summary>
        /// <param name="networkComponent">Network component being written.</param>
        private void SetNetworkAddressSysVinit(MatroxSv2FirmwareComponents.NetworkAddress networkComponent)
        {
            // The interface name is the first space-separated word of the component name.
            // VersionList[0] holds the new IPv4 address.
            string networkInterfaceName = networkComponent.Name.Split(' ')[0];
            List<string> response = null;

            RunCommand("cat /rw/shared/etc/network/interfaces", out response);

            List<string> commands = new List<string>();
            // Any interfaces.new left from an earlier run is removed first, because the new file
            // is built by appending.
            commands.Add("rm /rw/shared/etc/network/interfaces.new");

            for (int i = 0; i < response.Count - 1; i++)
            {
                if (response[i].Contains("iface " + networkInterfaceName + " inet"))
                {
                    commands.Add("echo 'iface " + networkInterfaceName + " inet static' >> /rw/shared/etc/network/interfaces.new");
                    commands.Add("echo '    address " + networkComponent.VersionList[0] + "' >> /rw/shared/etc/network/interfaces.new");
                    commands.Add("echo '    netmask 255.255.255.0' >> /rw/shared/etc/network/interfaces.new");
                    commands.Add("echo '    gateway " + GetGateway(networkComponent.VersionList[0]) + "' >> /rw/shared/etc/network/interfaces.new");
                    while (response[i + 1].Contains("address ") ||
                            response[i + 1].Contains("netmask ") ||
                            response[i + 1].Contains("network ") ||
                            response[i + 1].Contains("gateway "))
                    {
                        i++;
                    }
                }
                else
                {
                    commands.Add("echo '" + response[i] + "' >> /rw/shared/etc/network/interfaces.new");
                }
            }

            // The old file is replaced only after the new file has been fully written, first by rm
            // and then by mv. echo $? reports the status of mv.
            commands.Add("rm /rw/shared/etc/network/interfaces");
            commands.Add("mv /rw/shared/etc/network/interfaces.new /rw/shared/etc/network/interfaces");
            commands.Add("echo $?");

            RunCommands(commands, out response);
        }

        /// <summary>
        /// Set network address in systemd-based systems.
        /// </summary>
        /// <param name="networkComponent">Network component being written.</param>
        private void SetNetworkAddressSystemd(MatroxSv2FirmwareComponents.NetworkAddress networkComponent)
        {
            // The connman service name is built as ethernet_<lowercase MacAddress>_cable.
            string macAddressLower = networkComponent.MacAddress.ToLower();
            List<string> response = null;

            List<string> commands = new List<string>();
            // Four lines are appended to ConnmanStaticScript: disconnect, remove network.config,
            // set a manual IPv4 address with a /24 mask and a .1 gateway, and connect. The script
            // is then made executable and run once here.
            commands.Add("echo '/usr/bin/connmanctl disconnect ethernet_" + macAddressLower + "_cable' >> " + ConnmanStaticScript);
            commands.Add("echo 'rm /rw/shared/var/lib/connman/network.config' >> " + ConnmanStaticScript);
            commands.Add("echo '/usr/bin/connmanctl config ethernet_"
                + macAddressLower
                + "_cable --ipv4 manual "
                + networkComponent.VersionList[0]
                + " 255.255.255.0 "
                + GetGateway(networkComponent.VersionList[0]) + "' >> " + ConnmanStaticScript);

            commands.Add("echo '/usr/bin/connmanctl connect ethernet_"
                + macAddressLower
                + "_cable' >> " + ConnmanStaticScript);

            commands.Add("/bin/chmod +x " + ConnmanStaticScript);
            commands.Add("echo $?");

            RunCommands(commands, out response);

            RunCommand(ConnmanStaticScript);
        }

        /// <summary>
        /// Get gateway from an IP address by replacing the last octet with 1.
        /// </summary>
        /// <param name="networkAddress">Network address.</param>
        /// <returns>Network gateway.</returns>
        private string GetGateway(string networkAddress)
        {
            string[] octets = networkAddress.Split('.');

            return octets[0] + "." + octets[1] + "." + octets[2] + ".1";
        }

        /// <summary>
        /// Create or resize partition.
        /// </summary>
        /// <param name="devicePath">Device path (i.e. /dev/mmcblk0).</param>
        /// <param name="rootMountDevice">Root device path.</param>
        /// <param name="rebootToContinue">Output parameter - true if reboot is required to complete partition update.</param>
        /// <param name="partitionComponent">Partition to create.</param>
        private void CreatePartition(string devicePath, string rootMountDevice, ref bool rebootToContinue, MatroxSv2FirmwareComponents.PartitionInformation partitionComponent)
        {
            // A size of 0 is treated as no partition. A VersionList[0] of "+N" marks the
            // expandable partition. If the existing partition is larger than N, VersionList[0] is
            // replaced by the existing size, so the comparison below finds nothing to change.
            // Otherwise the partition is rebuilt to fill the rest of the disk. Example: with
            // "+2000", an existing size of 3000 is kept and an existing size of 1500 is rebuilt.
            int existingPartitionSize = GetPartitionSize(devicePath, partitionComponent.Path);
            bool singleExpandablePartition = false;
            if ((partitionComponent.VersionList[0].StartsWith("+")))
            {
                int plusSize = Convert.ToInt32(partitionComponent.VersionList[0].Substring(1));
                if (existingPartitionSize > plusSize) partitionComponent.VersionList[0] = existingPartitionSize.ToString();           // Do not resize partition if larger than "+"
                else singleExpandablePartition = true;    // This is the single expandable partition only
            }

            if (((existingPartitionSize == 0) | singleExpandablePartition) || (existingPartitionSize.ToString() != partitionComponent.VersionList[0]))
            {
                List<string> commands = new List<string>();
                List<string> fdiskCommandResponse;
                bool changePartition = false;
                // Path is either a bare number or a one-character prefix followed by a number, so
                // "3" and "p3" both give 3.
                int partitionNumber = partitionComponent.Path.Length == 1 ? Convert.ToInt32(partitionComponent.Path) : Convert.ToInt32(partitionComponent.Path.Substring(1));

                // ========================================================================================
                // Backup data from partition to be resized / deleted
                mountLocker.EnterUpgradeableReadLock();
                // Only the mount path lookup runs under the upgradeable read lock.
                string existingPartitionMountPath = GetPartitionMountPath(devicePath + partitionComponent.Path);
                mountLocker.ExitUpgradeableReadLock();
                // Drops the last character of Path. Example: /dev/mmcblk0 with p3 gives
                // /dev/mmcblk0p, and partition numbers are appended to it. With a bare "3", the
                // result is the device path itself.
                string rootMountPath = devicePath + (partitionComponent.Path.Length > 1 ? partitionComponent.Path.Substring(0, partitionComponent.Path.Length - 1) : string.Empty);

                // When partition 2 is mounted, its /shared/var/lib/connman folder is archived to
                // connman.tar.gz on partition 1 before the partition is deleted.
                if ((partitionNumber == 2) && (!string.IsNullOrWhiteSpace(existingPartitionMountPath)))
                {
                    // We are erasing important info from partition 2, hidden folder /shared/var/lib/connman - back it up to partition 1.
                    string partition1 = MountPartition(rootMountPath + "1", true, 3, null);
                    if (!string.IsNullOrWhiteSpace(partition1))
                    {
                        RunCommand("cd " + existingPartitionMountPath + "/shared/var/lib/connman/ ; tar -zcf " + partition1 + "/connman.tar.gz ./ ; echo $?");
                    }
                }

                // =================================================
                // First, remove partition(s) if necessary if resizing was required.
                if (existingPartitionSize > 0)
                {
                    // Refuses to delete partition 1 of the disk holding the running root when root
                    // is not on partition 1. The exception is thrown out of UpdateComponents.
                    if ((rootMountDevice.Contains(devicePath)) && (!rootMountDevice.EndsWith("1")) && (partitionComponent.Path.EndsWith("1")))
                    {
                        string errorMessage = GetResource("ErrorCannotDeletePartition") + GetResource("ErrorUpdateCannotProceed");
                        ProgressReport(-1, errorMessage, true);
                        throw new Exception(errorMessage);
                    }
                    changePartition = true; // We will need to remove a partition.
                }

                // ========================================================================================
                // Dismount partitions as we will be messing with the disk.
                ProgressReport(-1, GetResource("UpdatingComponent").Replace("%name%", partitionComponent.FriendlyName), true);

                if (rootMountDevice.Contains(devicePath))
                {
                    //Only dismount root mount device in the case it is shared
                    if (!string.IsNullOrWhiteSpace(existingPartitionMountPath))
                    {
                        DismountPartition(devicePath + partitionComponent.Path, 3);
                    }
                }
                else
                {
                    //Dismount all partitions in the cases where root mount device is disk only, has to be serialized
                    for (int partitionToRemove = 4; partitionToRemove >= 0; partitionToRemove--)
                    {
                        DismountPartition(rootMountPath + partitionToRemove, 3);
                    }
                }

                // mountLocker's write lock is held across the fdisk and mkfs steps and released at
                // the end.
                mountLocker.EnterWriteLock();

                // Resizing deletes this partition and every higher one, from 4 down, through an
                // fdisk script in /tmp/part.sh fed by a here-document. Example: partition 2 gives
                // d 4, d 3, d 2, then w.
                if (changePartition)
                {
                    // First, remove all partitions above this one.
                    commands.Clear();
                    commands.Add("echo '#!/bin/sh' > /tmp/part.sh");
                    commands.Add("echo 'cat <<EOF | /sbin/fdisk -u " + devicePath + "' >> /tmp/part.sh");
                    for (int partitionToRemove = 4; partitionToRemove >= partitionNumber; partitionToRemove--)
                    {
                        commands.Add("echo 'd' >> /tmp/part.sh");
                        commands.Add("echo '" + partitionToRemove + "' >> /tmp/part.sh");
                    }
                    commands.Add("echo 'w' >> /tmp/part.sh");
                    commands.Add("echo 'EOF' >> /tmp/part.sh");
                    commands.Add("/bin/chmod +x /tmp/part.sh");
                    commands.Add("/tmp/part.sh ; echo $?");
                    RunCommands(commands, out fdiskCommandResponse);
                }

                // The new partition starts one past the value GetLastPartitionBlock returns. When
                // that value is 0, a blank answer accepts fdisk's default start.
                int lastPartitionInfo = GetLastPartitionBlock(devicePath);

                // Then, create the partition
                commands.Clear();
                commands.Add("echo '#!/bin/sh' > /tmp/part.sh");
                commands.Add("echo 'cat <<EOF | /sbin/fdisk -u " + devicePath + "' >> /tmp/part.sh");
                commands.Add("echo 'n' >> /tmp/part.sh");
                commands.Add("echo 'p' >> /tmp/part.sh");
                commands.Add("echo '" + partitionNumber + "' >> /tmp/part.sh");

                if (lastPartitionInfo == 0)
                {
                    commands.Add("echo ' ' >> /tmp/part.sh"); // Nothing to calculate from, start in 1st available sector.
                }
                else
                {
                    commands.Add("echo '" + (lastPartitionInfo + 1) + "' >> /tmp/part.sh");
                }

                // The size answer is "+" followed by VersionList[0] for a fixed size. For the
                // expandable partition it is a blank, which takes fdisk's default end.
                commands.Add("echo '" + (singleExpandablePartition ? " " : "+" + partitionComponent.VersionList[0]) + "' >> /tmp/part.sh");
                commands.Add("echo 'w' >> /tmp/part.sh");
                commands.Add("echo 'EOF' >> /tmp/part.sh");
                commands.Add("/bin/chmod +x /tmp/part.sh");
                commands.Add("/tmp/part.sh ; echo $?");
                RunCommands(commands, out fdiskCommandResponse);

                // The last output line, from the script's echo $?, decides success. On failure,
                // the partitions are dismounted again where needed and the table is rewritten with
                // only w. If that also fails, rebootToContinue is set, so the run stops after this
                // component and a restart is requested. On success, the new partition is formatted
                // as ext4.
                bool addPartitionError = (fdiskCommandResponse[fdiskCommandResponse.Count - 1] != "0");

                if (addPartitionError)
                {
                    // Add failed - dismount partitions and write the partition table again
                    if (!rootMountDevice.Contains(devicePath))
                    {
                        //Dismount all partitions in the cases where root mount device is disk only, has to be serialized
                        for (int partitionToRemove = 4; partitionToRemove >= 0; partitionToRemove--)
                        {
                            DismountPartition(rootMountPath + partitionToRemove, 3);
                        }
                    }

                    commands.Clear();
                    commands.Add("echo '#!/bin/sh' > /tmp/part.sh");
                    commands.Add("echo 'cat <<EOF | /sbin/fdisk -u " + devicePath + "' >> /tmp/part.sh");
                    commands.Add("echo 'w' >> /tmp/part.sh");
                    commands.Add("echo 'EOF' >> /tmp/part.sh");
                    commands.Add("/bin/chmod +x /tmp/part.sh");
                    commands.Add("/tmp/part.sh ; echo $?");
                    RunCommands(commands, out fdiskCommandResponse);

                    if (fdiskCommandResponse[fdiskCommandResponse.Count - 1] != "0")
                    {
                        rebootToContinue = true;
                    }
                }
                else
                {
                    // We just created a partition - format it as ext4
                    RunCommand("yes | mkfs.ext4 " + devicePath + partitionComponent.Path);
                }

                mountLocker.ExitWriteLock();

                RunCommand("sleep 1");
            }
        }

        /// <summary>
        /// Add an item to the item lock list.
        /// </summary>
        /// <param name="name">Item name.</param>
        private void AddItemLockToList(string name)
        {
            // Blank names are ignored and a name already in the list is not added again, so each
            // name added here has one entry.
            if (!string.IsNullOrWhiteSpace(name))
            {
                bool itemAlreadyInList = false;
                foreach (ItemLock itemSearch in itemLockList)
                {
                    if (itemSearch.Name == name)
                    {
                        itemAlreadyInList = true;
                        break;
                    }
                }

                if (!itemAlreadyInList)
                {
                    itemLockList.Add(new ItemLock(name));
                }
            }
        }

        /// <summary>
        /// Lock or unlock an item in the internal item list.
        /// </summary>
        /// <param name="name">Item to lock or unlock.</param>
        /// <param name="lockItem">If true, attempts to lock the item. If false, attempts to unlock it. </param>
        private void LockItem(string name, bool lockItem)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Locks or unlocks the first entry with that name, and does nothing for an unknown
                // or blank name. Exceptions from the lock are logged and swallowed, so callers get
                // no signal that the lock or unlock failed.
                foreach (ItemLock itemSearch in itemLockList)
                {
                    if (itemSearch.Name == name)
                    {
                        try
                        {
                            if (lockItem)
                            {
                                itemSearch.Locker.EnterWriteLock();
                            }
                            else
                            {
                                itemSearch.Locker.ExitWriteLock();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("LockItem(\"" + name + "\", " + lockItem + ") threw an exception: ", ex);
                        }
                        break;
                    }
                }
            }
        }


    }
}
