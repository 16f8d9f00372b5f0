/*
 * Decides which components of a firmware update package need installing on an SV2 device,
 * detecting installed versions through shell commands run by the command delegate. The constructor
 * wires the command, update and copy delegates, a device lock and the persistent-info store.
 * CanUpdate reads the hardware revision and checks it against the package range, then takes one of
 * three paths: it resumes from a component list saved on the device, queries installed versions on
 * the device, or compares against a version list the caller supplies. Components that need an
 * update are gathered with the components they require and with discovered child components, and
 * that filtered list replaces fileContents.FirmwareComponentList. The result is cached in
 * cachedCanUpdateResult and flagged by CanUpdateResultCached, so later calls skip detection until
 * the flag is cleared, and entries in UpdaterMounts are dismounted at the end of every call that
 * does not throw or abort.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using System.Resources;

using Matrox;
using Utilities.Device;
using Utilities;

namespace Matrox
{
    public partial class MatroxSv2Firmware
    {
        #region Constants
        /// <summary>
        /// One logger per declaring type, shared by every instance of this class.
        /// </summary>
        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Four-part dotted version string kept as a default value.
        /// </summary>
        private const string DefaultVersion = "1.00.00.001";
        /// <summary>
        /// Substituted for the %tools% placeholder in prototype index list commands inside
        /// CheckForComponentChildren.
        /// </summary>
        public const string ToolsFolder = "/tmp/tools/";
        /// <summary>
        /// Key looked up in the combined persistent info, and one of the names accepted from a
        /// caller-supplied version list when CanUpdate reads the hardware revision.
        /// </summary>
        public const string HardwareVersion = "HardwareVersion";
        /// <summary>
        /// Read with cat only when persistent info has no hardware version and
        /// DefaultHardwareRevision is still -1.
        /// </summary>
        private const string HardwareVersionFile = "/rw/firmware/hardwareversion";
        private const string ConnmanStaticScript = "/tmp/connman_static.sh";

        /// <summary>
        /// File name for generic information component
        /// </summary>
        private const string Info1File = "info1.gg";

        /// <summary>
        /// File name for Parfile backup file
        /// </summary>
        private const string ParfileBackupfile = "infoP.gg";

        /// <summary>
        /// File path for infoP file
        /// </summary>
        private const string InfoFolder = "/etc/device/";

        /// <summary>
        /// String used in update package signifying that one component must never be updated with another
        /// </summary>
        private const string ExclusiveComponent = "EXCLUSIVE";

        /// <summary>
        /// File name for background jpg
        /// </summary>
        private const string FirmwareUpdaterBackground = "FirmwareUpdaterbackground.png";

        /// <summary>
        /// String used to check for production update mode
        /// </summary>
        private const string PRODUCTION_PARAMETERS = "PRODUCTION_PARAMETERS";

        /// <summary>
        /// Name of the component holding the OEM suffix of the firmware version
        /// </summary>
        private const string OEM_VERSION_SUFFIX = "OEM_VERSION_SUFFIX";

        /// <summary>
        /// File path for single component update progress file
        /// </summary>
        private const string PERCENTCOMPLETEFILE = "/firmware/cc";
        #endregion

        #region Delegates

        /// <summary>
        /// Delegates captured by the public constructor; commandDelegate is also handed to the
        /// DeviceLock created there.
        /// </summary>
        private RunCommands commandDelegate;
        private UpdateDelegate updateDelegate;
        private CopyFilesDelegate copyFilesDelegate;

        /// <summary>
        /// Lock used to control check and update file access
        /// </summary>
        private IDeviceLock deviceLocker;
        private string lockAddress;

        /// <summary>
        /// Result of the last call to MatroxSv2Firmware.CanUpdate()
        /// </summary>
        private UpdateReturnState cachedCanUpdateResult;

        /// <summary>
        /// Count of the number of firmware components that will be detected when CanUpdate is called
        /// </summary>
        private int totalComponentCount;

        /// <summary>
        /// List of firmware components used to track what components are in use by an action
        /// </summary>
        private List<ItemLock> itemLockList = new List<ItemLock>();

        /// <summary>
        /// Volatile so that reads from other threads see the latest write; CanUpdate resets it to 0
        /// on the uncached path, and a local variable of the same name in CanUpdate shadows it
        /// during detection.
        /// </summary>
        private volatile int percentage;

        /// <summary>
        /// Resource file containing localized strings for messages
        /// </summary>
        private ResourceManager localizationResources;
        /// <summary>
        /// Reader-writer locks owned by this instance; logLocker and
        /// componentVersionCacheFileLocker are created only in the public constructor.
        /// </summary>
        private System.Threading.ReaderWriterLockSlim registerAccessLocker = new System.Threading.ReaderWriterLockSlim();
        private System.Threading.ReaderWriterLockSlim mountLocker = new System.Threading.ReaderWriterLockSlim();
        private System.Threading.ReaderWriterLockSlim logLocker;
        private System.Threading.ReaderWriterLockSlim componentVersionCacheFileLocker;
        /// <summary>
        /// Copied from the UpdateAllSelectedComponents flag by CanUpdate; while true, non-partition
        /// components are selected even when their detected version already matches.
        /// </summary>
        private bool updateAllSelectedComponents;
        /// <summary>
        /// Filled lazily from ifconfig on the first on-device detection and reused by later calls,
        /// since it is built only while it is null.
        /// </summary>
        private List<string> addressList;

        /// <summary>
        /// Set by CanUpdate; on the on-device detection path a Success result becomes
        /// RequiresRestartToContinue unless the root mount device name ends in "3".
        /// </summary>
        private bool localUpdaterProcess;
        private bool immediateAddressChange;
        private volatile bool componentInstallFailed;
        private bool filesCopiedLocally;
        /// <summary>
        /// Set true in CanUpdate when DefaultHardwareRevision is -1 and the complete package list
        /// holds a component named FWUPDATER_IMAGE; CanUpdate never sets it back to false.
        /// </summary>
        private bool sv2DisplayProgress;
        private UpdateRegisterState state;
        private bool mountChrootComplete;
        private bool updateFpgaBeforePmc;

        private volatile bool updatingSv2Components;

        /// <summary>
        /// Structure containing information on a firmware update package
        /// </summary>
        private MatroxSv2FirmwareComponents.UpdatePackageContents fileContents;
        /// <summary>
        /// Last flag set passed to CanUpdate, kept for use after detection.
        /// </summary>
        private UpdateParameters updateParameters;
        #endregion

        #region Members

        /// <summary>
        /// Default value for the hardware revision if OEM doesn't set it
        /// </summary>
        public static int DefaultHardwareRevision { get; set; } = -1;

        /// <summary>
        /// Determines if the file path/name components should use the matrox or OEM rebranded names
        /// </summary>
        public static bool Rebrand { get; set; }

        /// <summary>
        /// FirmwareVersion will be checked but ImageId will be ignored
        /// </summary>
        public static bool OnlyCheckFirmwareVersion { get; set; }

        /// <summary>
        /// Should the device lock be ignored for this instance
        /// </summary>
        public static bool IgnoreLock { get; set; }

        /// <summary>
        /// Should we aggressively deny any requests to access the device firmware until a lock is aquired
        /// </summary>
        public static bool TakeOverLock { get; set; }

        public static bool LogFileSerialNumber { get; set; }

        public static string CommandLine { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// File path to the firmware update package
        /// </summary>
        public string SourceFolder { get; set; }

        /// <summary>
        /// Device firmware version
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Set true after the first full detection; while true, CanUpdate returns
        /// cachedCanUpdateResult without touching the device, so set it false to force a fresh
        /// detection.
        /// </summary>
        public bool CanUpdateResultCached { get; set; }

        /// <summary>
        /// Structure containing version, hardware model and variation for the device
        /// </summary>
        public ProductInformation ProductInformation { get; set; }

        /// <summary>
        /// Set true by CanUpdate when any package component name contains "PINS" in any letter
        /// case; CanUpdate never resets it to false.
        /// </summary>
        public bool ModifyParFile { get; set; }

        /// <summary>
        /// Copied from the ForceParFileUpdate flag; when true, components whose names contain PINS
        /// or HOSTNAME are selected even if their version matches.
        /// </summary>
        public bool ModifyParFileRebrand { get; set; }

        /// <summary>
        /// Copied from the BackupDuringDetection flag; when true, the output of ifconfig, lspci and
        /// minfo.sh is written to the progress log before versions are detected.
        /// </summary>
        public bool BackupDuringDetection { get; set; }

        /// <summary>
        /// Object used to save and access device specific information after updates
        /// </summary>
        public DevicePersistentInfoUpdater DevicePersistentInfo { get; private set; }

        /// <summary>
        /// Polled about once a millisecond while a version-detection thread runs; when found true,
        /// the thread is aborted, the flag is reset and CanUpdate returns ErrorCommunicationFailed
        /// straight away.
        /// </summary>
        public bool DetectionAborted { get; set; }

        /// <summary>
        /// Entries that CanUpdate dismounts one by one and then clears at the end of each call that
        /// completes normally.
        /// </summary>
        protected List<string> UpdaterMounts { get; private set; }
        protected System.Threading.ReaderWriterLockSlim UpdaterMountsLocker { get; private set; }

        /// <summary>
        /// Should the configuration be reset after the update is complete
        /// </summary>
        protected bool ResetConfiguration { get; set; }
        #endregion

        #region Non-Virtual Methods
        /// <summary>
        /// Builds an instance that can talk to the device; when a persistent-info updater is passed
        /// in, its firmware back-reference is pointed at this instance so that both share one
        /// firmware object.
        /// </summary>
        public MatroxSv2Firmware(RunCommands commandDelegate, UpdateDelegate updateDelegate, string sourceFolder, ResourceManager resources, CopyFilesDelegate copyFilesDelegate = null, DevicePersistentInfoUpdater devicePersistentInfoUpdater = null)
        {
            logLocker = new System.Threading.ReaderWriterLockSlim();
            componentVersionCacheFileLocker = new System.Threading.ReaderWriterLockSlim();
            this.localizationResources = resources;
            this.commandDelegate = commandDelegate;
            this.updateDelegate = updateDelegate;
            SourceFolder = sourceFolder;
            // The device lock runs its own commands through the same delegate as the rest of the
            // class, on the path /rw/lock with the value 60.
            deviceLocker = new DeviceLock(commandDelegate, "/rw/lock", 60);
            this.copyFilesDelegate = copyFilesDelegate;
            UpdaterMounts = new List<string>();
            UpdaterMountsLocker = new System.Threading.ReaderWriterLockSlim();

            // Without a supplied updater, a new one is created bound to this instance.
            if (devicePersistentInfoUpdater == null)
            {
                DevicePersistentInfo = new DevicePersistentInfoUpdater(this);
            }
            else
            {
                DevicePersistentInfo = devicePersistentInfoUpdater;
                devicePersistentInfoUpdater.firmware = this;
            }
        }

        /// <summary>
        /// Creates no locks, lists, delegates or persistent-info object, so every field that the
        /// public constructor sets stays at its default value.
        /// </summary>
        protected MatroxSv2Firmware()
        {

        }

        /// <summary>
        /// Returns the list of firmware files that are required to complete the update
        /// </summary>
        /// <param name="fileContents">Firmware update package structure</param>
        /// <returns></returns>
        public static List<string> GetRequiredFilesList(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents, string sourceFolder, bool includeAllComponentFiles = false)
        {
            // The total size is computed by the components class but discarded here; this static
            // form needs the source folder passed in explicitly.
            long totalFileSize = 0;
            return MatroxSv2FirmwareComponents.GetRequiredFilesList(fileContents, sourceFolder, includeAllComponentFiles, out totalFileSize);
        }

        /// <summary>
        /// Instance form that resolves files against SourceFolder and discards the total size.
        /// </summary>
        public List<string> GetRequiredFilesList(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents, bool includeAllComponentFiles = false)
        {
            long totalFileSize = 0;
            return MatroxSv2FirmwareComponents.GetRequiredFilesList(fileContents, SourceFolder, includeAllComponentFiles, out totalFileSize);
        }

        /// <summary>
        /// Instance form that also reports the combined size of the required files through
        /// totalFileSize.
        /// </summary>
        public List<string> GetRequiredFilesList(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents, bool includeAllComponentFiles, out long totalFileSize)
        {
            return MatroxSv2FirmwareComponents.GetRequiredFilesList(fileContents, SourceFolder, includeAllComponentFiles, out totalFileSize);
        }

        /// <summary>
        /// Checks for newer version of the specified firmware file
        /// </summary>
        /// <param name="fileContents">Firmware update package structure</param>
        /// <param name="updateParameters">Flags controlling how components are selected for the update</param>
        /// <param name="versionList">List of components and current version of device</param>
        /// <param name="localUpdaterProcess">True when the updater runs on the SV2 unit itself</param>
        /// <returns>Returns one of the UpdateReturnState</returns>
        public UpdateReturnState CanUpdate(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents, UpdateParameters updateParameters, List<NameValuePair> versionList = null, bool localUpdaterProcess = false)
        {
            // Starts as Success; any exception raised anywhere below is caught and turned into
            // ErrorCommunicationFailed, so callers never see the exception itself.
            UpdateReturnState result = UpdateReturnState.Success;
            // Stored before anything else because the restart decision near the end of the
            // on-device path reads this field.
            this.localUpdaterProcess = localUpdaterProcess;

            try
            {
                this.updateParameters = updateParameters;

                // Each flag is tested by masking; for example, with UpdateAllSelectedComponents
                // and BackupDuringDetection both set, the first and third tests give true and the
                // ForceParFileUpdate test gives false.
                this.updateAllSelectedComponents = (updateParameters & UpdateParameters.UpdateAllSelectedComponents) == UpdateParameters.UpdateAllSelectedComponents;

                this.ModifyParFileRebrand = (updateParameters & UpdateParameters.ForceParFileUpdate) == UpdateParameters.ForceParFileUpdate;

                this.BackupDuringDetection = (updateParameters & UpdateParameters.BackupDuringDetection) == UpdateParameters.BackupDuringDetection;

                // Rebuilt on every call, including cached ones, with one AddItemLockToList call
                // per component group in the package list.
                itemLockList = new List<ItemLock>();

                foreach (MatroxSv2FirmwareComponents.FirmwareComponent comp in fileContents.FirmwareComponentList)
                {
                    AddItemLockToList(comp.Group);

                    // The name test is made in upper case, so "pins", "Pins" and "PINS" all set
                    // ModifyParFile.
                    if(comp.Name.ToUpper().Contains("PINS"))
                    {
                        this.ModifyParFile = true;
                    }
                }

                // A cached result skips all detection, but the item locks above and the dismount
                // step below still run.
                if (CanUpdateResultCached)
                {
                    result = cachedCanUpdateResult;
                }
                else
                {
                    percentage = 0;
                    // Starts as the localized Unknown text and is replaced only when a Primary
                    // component is found in one of the detection paths.
                    Version = GetResource("Unknown");

                    // The progress-display check runs only while no default hardware revision has
                    // been configured.
                    if (DefaultHardwareRevision == -1)
                    {
                        foreach (MatroxSv2FirmwareComponents.FirmwareComponent comp in fileContents.CompleteFirmwareComponentList)
                        {
                            if (comp.Name == "FWUPDATER_IMAGE")
                            {
                                sv2DisplayProgress = true;
                                break;
                            }
                        }
                    }

                    // A null version list means the hardware revision and component versions are
                    // read from the device itself.
                    if (versionList == null)
                    {
                        string hwVerString = DevicePersistentInfo.GetValueFromCombinedPersistentInfo(HardwareVersion);

                        // An empty or whitespace value means persistent info has never stored a
                        // revision, so the device file or the configured default is used and then
                        // persisted.
                        if (string.IsNullOrWhiteSpace(hwVerString))
                        {
                            if (DefaultHardwareRevision == -1)
                            {
                                List<string> lines;
                                // The appended echo $? makes the shell exit status the last output
                                // line, so "0" there means the file was read.
                                this.RunCommand(string.Format("cat {0} ; echo $?", HardwareVersionFile), out lines);

                                int hwVer = -1;
                                // For example, lines ["3", "0"] set revision 3, while lines ["cat:
                                // error", "1"] or a non-numeric first line leave hwVer at -1, and
                                // the package's MaximumHardwareVersion is used instead.
                                if (lines[lines.Count - 1] == "0" && int.TryParse(lines[0], out hwVer))
                                    this.ProductInformation.HardwareRevision = hwVer;
                                else
                                    hwVer = -1;

                                if (hwVer == -1)
                                    this.ProductInformation.HardwareRevision = fileContents.MaximumHardwareVersion;
                            }
                            else
                            {
                                this.ProductInformation.HardwareRevision = DefaultHardwareRevision;
                            }

                            // Marking the component list as changed makes the commit below write
                            // the newly chosen revision to the device path.
                            DevicePersistentInfo.ComponentListChanged = true;
                            DevicePersistentInfo.CommitChangesToFile(fileContents.DevicePath);
                        }
                        else
                        {
                            // A stored value that is not an integer makes Convert.ToInt32 throw,
                            // which the outer catch turns into ErrorCommunicationFailed.
                            this.ProductInformation.HardwareRevision = Convert.ToInt32(hwVerString);
                        }
                    }
                    else
                    {
                        // Only the first entry whose name is one of the three accepted keys is
                        // used; a non-numeric value ends the search and leaves HardwareRevision
                        // unchanged.
                        foreach (NameValuePair match in versionList)
                        {
                            if (match.Name == "Hardware Version" || match.Name == HardwareVersion || match.Name == "HWREV")
                            {
                                int hwVer = 0;
                                if (int.TryParse(match.Value, out hwVer) == false)
                                    break;

                                this.ProductInformation.HardwareRevision = hwVer;
                                break;
                            }
                        }
                    }

                    // Both bounds are inclusive; with a package range of 1 to 3, revision 3 passes
                    // and revision 4 is rejected as DeviceCannotBeUpdated.
                    if (this.ProductInformation.HardwareRevision > fileContents.MaximumHardwareVersion || this.ProductInformation.HardwareRevision < fileContents.MinimumHardwareVersion)
                    {
                        ProgressReport(-200, GetResource("ErrorUnsupported") + GetResource("ErrorUpdateCannotProceed"), false);
                        result = UpdateReturnState.DeviceCannotBeUpdated;
                    }
                    else
                    {
                        // Receives the package's version of the Primary component, while the
                        // Version property receives the version currently installed.
                        string version = string.Empty;

                        if (versionList == null)
                        {
                            string rootMountDevice = GetRootMountDevice();

                            // When the root filesystem is on mmcblk1, the package device path is
                            // rewritten from mmcblk0 to mmcblk1 so detection targets that device.
                            if (rootMountDevice.Contains("mmcblk1")) //Update main system partition on alternate partition
                            {
                                fileContents.DevicePath = fileContents.DevicePath.Replace("mmcblk0", "mmcblk1");
                            }

                            List<string> remount;
                            // If /rw/firmware/cl exists, its lines name the components to carry on
                            // with, and version detection is skipped entirely.
                            this.RunCommand("ls /rw/firmware/cl >& /dev/null ; echo $?", out remount);
                            if (remount[remount.Count - 1] == "0")
                            {
                                List<MatroxSv2FirmwareComponents.FirmwareComponent> filteredFirmwareComponentList = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();

                                // The file contents reuse the same list; lines equal to "0" are
                                // skipped, and every other line is matched by exact name.
                                this.RunCommand("cat /rw/firmware/cl", out remount);

                                foreach (string remountComponent in remount)
                                {
                                    if (remountComponent != "0")
                                    {
                                        bool foundComponent = false;

                                        // A top-level match is added, and its children that need
                                        // an update are expanded directly after it in the filtered
                                        // list.
                                        foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in fileContents.FirmwareComponentList)
                                        {
                                            if (remountComponent == firmwareComponent.Name)
                                            {
                                                foundComponent = true;

                                                filteredFirmwareComponentList.Add(firmwareComponent);
                                                CheckForComponentChildren(filteredFirmwareComponentList, fileContents.DevicePath, filteredFirmwareComponentList.Count - 1, rootMountDevice, true);
                                                break;
                                            }
                                        }

                                        if (!foundComponent)
                                        {
                                            // A name that is not top-level may already sit in the
                                            // filtered list as a child inserted by an earlier
                                            // expansion.
                                            bool foundChildInHierachy = false;

                                            foreach (MatroxSv2FirmwareComponents.FirmwareComponent filteredComponent in filteredFirmwareComponentList)
                                            {
                                                if (filteredComponent.Name == remountComponent)
                                                {
                                                    foundChildInHierachy = true;
                                                    break;
                                                }
                                            }

                                            // Otherwise every package component whose descendant
                                            // tree holds the name is expanded with
                                            // requiredComponent set, so that only that named child
                                            // is inserted.
                                            if (!foundChildInHierachy) //See if child is contained in any of the components and continue from there
                                            {
                                                foreach(MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in fileContents.FirmwareComponentList)
                                                {
                                                    if(MatroxSv2FirmwareComponents.ComponentContainsChildRecursive(firmwareComponent, remountComponent))
                                                    {
                                                        // Cleared so that CheckForComponentChildren runs the
                                                        // prototype commands again even if an earlier pass
                                                        // already found children.
                                                        firmwareComponent.ChildrenFound = false;

                                                        int existingComponentIndex = -1;
                                                        if(filteredFirmwareComponentList.Contains(firmwareComponent))
                                                        {
                                                            existingComponentIndex = filteredFirmwareComponentList.IndexOf(firmwareComponent);
                                                        }

                                                        if(existingComponentIndex == -1)
                                                        {
                                                            // The parent is appended only for the expansion and
                                                            // removed afterwards, so only its inserted children
                                                            // stay in the filtered list.
                                                            filteredFirmwareComponentList.Add(firmwareComponent);
                                                            CheckForComponentChildren(filteredFirmwareComponentList, fileContents.DevicePath, filteredFirmwareComponentList.Count - 1, rootMountDevice, true, remountComponent);
                                                            filteredFirmwareComponentList.Remove(firmwareComponent);
                                                        }
                                                        else
                                                        {
                                                            CheckForComponentChildren(filteredFirmwareComponentList, fileContents.DevicePath, existingComponentIndex, rootMountDevice, true, remountComponent);
                                                        }
                                                    }
                                                }
                                                
                                            }
                                        }
                                    }
                                }

                                // The saved list becomes the work list as it is; an empty result
                                // here stays Success because the empty-list check below belongs
                                // only to the detection branch.
                                fileContents.FirmwareComponentList = filteredFirmwareComponentList;
                                result = UpdateReturnState.Success;
                            }
                            else if (CanCreateTempFolders())
                            {
                                // An empty DevicePath is treated as accessible without running ls.
                                bool accessDevice = false;

                                if (string.IsNullOrWhiteSpace(fileContents.DevicePath))
                                {
                                    accessDevice = true;
                                }
                                else
                                {
                                    List<string> lines;
                                    this.RunCommand("ls " + fileContents.DevicePath + " ; echo $?", out lines);
                                    // The last output line is the exit status of ls, so "0" means
                                    // the device path exists.
                                    accessDevice = lines[lines.Count - 1] == "0";
                                }

                                if (accessDevice)
                                {
                                    // A package with no components needs no detection and ends as
                                    // UpdateNotRequired.
                                    if (fileContents.FirmwareComponentList.Count == 0)
                                    {
                                        result = UpdateReturnState.UpdateNotRequired;
                                    }
                                    else
                                    {
                                        List<MatroxSv2FirmwareComponents.FirmwareComponent> filteredFirmwareComponentList = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();

                                        // Diagnostic output is echoed line by line to the progress
                                        // log at level -1 before any version is read.
                                        if (BackupDuringDetection)
                                        {
                                            List<string> results;

                                            this.ProgressReport(-1, "ifconfig:", false);
                                            this.RunCommand("ifconfig", out results);

                                            foreach (string line in results)
                                            {
                                                this.ProgressReport(-1, line, false);
                                            }

                                            this.ProgressReport(-1, "lspci:", false);
                                            this.RunCommand("lspci", out results);

                                            foreach (string line in results)
                                            {
                                                this.ProgressReport(-1, line, false);
                                            }

                                            this.ProgressReport(-1, "minfo.sh:", false);
                                            this.RunCommand("/usr/local/bin/minfo.sh", out results);

                                            foreach (string line in results)
                                            {
                                                this.ProgressReport(-1, line, false);
                                            }
                                        }

                                        if (this.addressList == null)
                                        {
                                            this.addressList = new List<string>();

                                            List<string> lines;
                                            // The pipeline keeps the addresses on ifconfig lines
                                            // that hold both "inet addr:" and "Bcast:"; the loop
                                            // bound drops the final exit-status line, so two lines
                                            // (one address, then "0") give one entry.
                                            this.RunCommand("ifconfig | grep 'inet addr:' | grep 'Bcast:' | cut -f2 -d':' | cut -f1 -d' ' ; echo $?", out lines);

                                            if (lines.Count > 1)
                                            {
                                                for (int index = 0; index < lines.Count - 1; index++)
                                                {
                                                    this.addressList.Add(lines[index].Trim());
                                                }
                                            }
                                        }

                                        // One slot per list position, indexed like
                                        // FirmwareComponentList; CheckForComponentChildren shifts
                                        // the slots when it inserts children so that indices stay
                                        // aligned.
                                        string[] currentVersions = new string[100];
                                        // The loop re-reads Count on each pass, so children
                                        // inserted during the second loop below are not queried by
                                        // this one.
                                        for (int index = 0; index < fileContents.FirmwareComponentList.Count; index++)
                                        {
                                            if (string.IsNullOrWhiteSpace(fileContents.FirmwareComponentList[index].Name))
                                                continue;

                                            // A copy made per iteration, so the local function
                                            // reads its own iteration's index and not a later one.
                                            var copiedIndex = index;

                                            // Only one detection thread exists at a time, and each
                                            // is waited on before the next starts, so versions are
                                            // read one after another; the thread lets a long query
                                            // be abandoned.
                                            var thread = new System.Threading.Thread(ThreadMethod);
                                            thread.Start();

                                            // This loop will exit when the thread is finished,
                                            // or the DetectionAborted flag has been set to true.
                                            while (thread.IsAlive)
                                            {
                                                System.Threading.Thread.Sleep(1);

                                                if (this.DetectionAborted)
                                                {
                                                    // Once aborted, the component's slot in
                                                    // currentVersions may be left unset.
                                                    thread.Abort();
                                                    break;
                                                }
                                            }

                                            if (this.DetectionAborted)
                                            {
                                                this.DetectionAborted = false;
                                                // Returning here skips result caching, the count
                                                // update and the dismount of UpdaterMounts.
                                                return UpdateReturnState.ErrorCommunicationFailed;
                                            }

                                            // Writes the detected version into this component's
                                            // own slot of currentVersions.
                                            void ThreadMethod()
                                            {
                                                GetComponentVersion(fileContents.FirmwareComponentList[copiedIndex], fileContents.DevicePath, rootMountDevice, out currentVersions[copiedIndex]);
                                            }
                                        }

                                        // Local value that shadows the field, so every progress
                                        // message in this loop is reported at level -1.
                                        int percentage = -1;

                                        // Count is re-read on each pass, so children that
                                        // CheckForComponentChildren inserts after position index
                                        // are visited and assessed in later passes.
                                        for (int index = 0; index < fileContents.FirmwareComponentList.Count; index++)
                                        {
                                            if (string.IsNullOrWhiteSpace(fileContents.FirmwareComponentList[index].Name))
                                                continue;

                                            MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent = fileContents.FirmwareComponentList[index];

                                            // Components not targeted at this product's
                                            // information are skipped, with no message and no
                                            // child detection.
                                            if (MatroxSv2FirmwareComponents.IsComponentTargetedMatch(firmwareComponent, ProductInformation))
                                            {
                                                string currentVersion = currentVersions[index];

                                                // The match is taken on the raw detected string
                                                // before ValidateVersionString has a chance to
                                                // rewrite it.
                                                bool versionMatched = MatroxSv2FirmwareComponents.ComponentVersionMatch(firmwareComponent, currentVersion);

                                                // When validation succeeds, UnknownVersionDetected
                                                // stays set only if the version did not match.
                                                if (ValidateVersionString(ref currentVersion, firmwareComponent))
                                                {
                                                    firmwareComponent.UnknownVersionDetected &= !versionMatched;
                                                }

                                                // The cache file receives the validated version
                                                // string, not the raw one.
                                                UpdateComponentVersionCacheFile(firmwareComponent, currentVersion);

                                                // The Primary component supplies both the new
                                                // package version and the current device version
                                                // shown in the summary message.
                                                if (firmwareComponent.ComponentImportance == MatroxSv2FirmwareComponents.Importance.Primary)
                                                {
                                                    version = firmwareComponent.VersionList[0];
                                                    Version = currentVersion;
                                                }

                                                // Components already pulled in through
                                                // IncludeRequiredComponents are not assessed again.
                                                if (!filteredFirmwareComponentList.Contains(firmwareComponent))
                                                {
                                                    //Don't update all selected components in production utility - set to false when not specified
                                                    bool updateComponent = true;

                                                    // In production mode, HMC and any component whose
                                                    // name holds PINS or FPGA is neither selected nor
                                                    // reported, though its children are still detected
                                                    // below.
                                                    if ((updateParameters & UpdateParameters.ProductionUpdate) == UpdateParameters.ProductionUpdate)
                                                    {
                                                        updateComponent = !(firmwareComponent.Name == "HMC" || firmwareComponent.Name.ToUpper().Contains("PINS")
                                                            || firmwareComponent.Name.Contains("FPGA"));
                                                    }

                                                    if (updateComponent)
                                                    {
                                                        bool hasVersionNumber = false;

                                                        // Decides only which message is used; for example, a
                                                        // first version of "1.2" (length 3) gives the
                                                        // message with the version, while "" or "1" gives
                                                        // the plain one.
                                                        if (firmwareComponent.RequiresUpdateCondition != MatroxSv2FirmwareComponents.UpdateToCondition.DoesNotEqual
                                                            && firmwareComponent.VersionList[0].Length > 2
                                                            && !(firmwareComponent is MatroxSv2FirmwareComponents.PartitionInformation))
                                                        {
                                                            hasVersionNumber = true;
                                                        }

                                                        // Selected when update-all applies to a
                                                        // non-partition component, when the version does not
                                                        // match, or when a PINS or HOSTNAME component meets
                                                        // ModifyParFileRebrand.
                                                        if ((updateAllSelectedComponents && !(firmwareComponent is MatroxSv2FirmwareComponents.PartitionInformation)) || !versionMatched || ((firmwareComponent.Name.ToUpper().Contains("PINS") || firmwareComponent.Name.ToUpper().Contains("HOSTNAME")) && ModifyParFileRebrand))
                                                        {
                                                            if (hasVersionNumber)
                                                                ProgressReport(percentage, GetResource("ComponentRequiresUpdateVersion").Replace("%name%", firmwareComponent.FriendlyName).Replace("%version%", currentVersion), false);
                                                            else
                                                                ProgressReport(percentage, GetResource("ComponentRequiresUpdate").Replace("%name%", firmwareComponent.FriendlyName), false);

                                                            filteredFirmwareComponentList.Add(firmwareComponent);

                                                            // Adds the components that this one needs into the
                                                            // filtered list as well.
                                                            IncludeRequiredComponents(firmwareComponent, ref filteredFirmwareComponentList, fileContents.FirmwareComponentList, fileContents.DevicePath, rootMountDevice);
                                                        }
                                                        else
                                                        {
                                                            if (hasVersionNumber)
                                                                ProgressReport(percentage, GetResource("ComponentDoesNotRequireUpdateVersion").Replace("%name%", firmwareComponent.FriendlyName).Replace("%version%", currentVersion), false);
                                                            else
                                                                ProgressReport(percentage, GetResource("ComponentDoesNotRequireUpdate").Replace("%name%", firmwareComponent.FriendlyName), false);

                                                            // Records how many components were selected when
                                                            // this one was passed over.
                                                            firmwareComponent.RequiredBeforeIndex = filteredFirmwareComponentList.Count;
                                                        }
                                                    }
                                                }

                                                // Children are detected only under a matching parent
                                                // or one marked able to detect them while outdated;
                                                // otherwise one delayed-detection message is posted
                                                // for each child prototype.
                                                if ((versionMatched || firmwareComponent.CanDetectChildrenWhenOutdated))
                                                {
                                                    // Children are inserted right after position index,
                                                    // and currentVersions is shifted in step, so the
                                                    // slots still line up with the list for later
                                                    // passes.
                                                    CheckForComponentChildren(fileContents.FirmwareComponentList, fileContents.DevicePath, index, rootMountDevice, ref currentVersions, false);
                                                }
                                                else
                                                {
                                                    foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareChild in firmwareComponent.ChildPrototypeList)
                                                    {
                                                        ProgressReport(percentage, GetResource("DelayedDetection").Replace("%name%", firmwareComponent.FriendlyName).Replace("%child%", firmwareChild.FriendlyName), false);
                                                    }
                                                }
                                            }
                                        }

                                        // Persists any persistent-info changes made during
                                        // detection before the filtered list replaces the package
                                        // list.
                                        DevicePersistentInfo.CommitChangesToFile(fileContents.DevicePath);
                                        fileContents.FirmwareComponentList = filteredFirmwareComponentList;
                                    }
                                }
                                else
                                {
                                    ProgressReport(-200, GetResource("ErrorCannotAccessFlashDevice") + GetResource("ErrorUpdateCannotProceed"), false);
                                    result = UpdateReturnState.DeviceCannotBeUpdated;
                                }

                                // An empty selection after a successful detection means nothing
                                // needs installing.
                                if (result == UpdateReturnState.Success && fileContents.FirmwareComponentList.Count == 0)
                                {
                                    result = UpdateReturnState.UpdateNotRequired;
                                }
                            }
                            else
                            {
                                ProgressReport(-200, GetResource("ErrorCannotAccessTmpFolder") + GetResource("ErrorUpdateCannotProceed"), false);
                                result = UpdateReturnState.DeviceCannotBeUpdated;
                            }

                            // A Success on the on-device process becomes RequiresRestartToContinue
                            // unless the root mount device name ends in "3".
                            if (result == UpdateReturnState.Success && this.localUpdaterProcess && !rootMountDevice.EndsWith("3"))
                            {
                                result = UpdateReturnState.RequiresRestartToContinue;
                            }
                        }
                        else
                        {
                            // In the caller-list path, update-all alone marks an update as
                            // required before any component is compared.
                            bool updateRequired = updateAllSelectedComponents;
                            string unknownVersionString = GetResource("Unknown");
                            List<MatroxSv2FirmwareComponents.FirmwareComponent> componentListTemp = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();

                            foreach (MatroxSv2FirmwareComponents.FirmwareComponent fileComponent in fileContents.FirmwareComponentList)
                            {
                                if (MatroxSv2FirmwareComponents.IsComponentTargetedMatch(fileComponent, ProductInformation))
                                {
                                    bool hasVersionNumber = false;

                                    if (fileComponent.RequiresUpdateCondition != MatroxSv2FirmwareComponents.UpdateToCondition.DoesNotEqual
                                        && fileComponent.VersionList[0].Length > 2
                                        && !(fileComponent is MatroxSv2FirmwareComponents.PartitionInformation))
                                    {
                                        hasVersionNumber = true;
                                    }

                                    // Names are compared in upper case; entries holding the
                                    // Unknown text are ignored, and a later matching entry
                                    // overrides an earlier one.
                                    string currentVersion = unknownVersionString;
                                    foreach (NameValuePair match in versionList)
                                    {
                                        if (match.Name.ToUpper() == fileComponent.Name.ToUpper() && match.Value != unknownVersionString)
                                            currentVersion = match.Value;
                                    }

                                    if (fileComponent.ComponentImportance == MatroxSv2FirmwareComponents.Importance.Primary)
                                    {
                                        version = fileComponent.VersionList[0];
                                        Version = currentVersion;
                                    }

                                    if (!componentListTemp.Contains(fileComponent))
                                    {
                                        // A matching component is skipped unless update-all
                                        // applies to it (non-partition) or it is a PINS or
                                        // HOSTNAME component while ModifyParFileRebrand is set.
                                        if (!updateAllSelectedComponents || fileComponent is MatroxSv2FirmwareComponents.PartitionInformation)
                                        {
                                            if (MatroxSv2FirmwareComponents.ComponentVersionMatch(fileComponent, currentVersion))
                                            {
                                                // The operators group as (not PINS and not HOSTNAME)
                                                // or not ModifyParFileRebrand, so rebrand mode keeps
                                                // PINS and HOSTNAME components in the list.
                                                if (!fileComponent.Name.ToUpper().Contains("PINS") && !fileComponent.Name.ToUpper().Contains("HOSTNAME") || !ModifyParFileRebrand)
                                                {
                                                    if (hasVersionNumber)
                                                        ProgressReport(-1, GetResource("ComponentDoesNotRequireUpdateVersion").Replace("%name%", fileComponent.FriendlyName).Replace("%version%", currentVersion), false);
                                                    else
                                                        ProgressReport(-1, GetResource("ComponentDoesNotRequireUpdate").Replace("%name%", fileComponent.FriendlyName), false);
                                                    continue;
                                                }
                                            }
                                        }

                                        // Optional components join the list but cannot by
                                        // themselves make the result require an update.
                                        if (fileComponent.ComponentImportance != MatroxSv2FirmwareComponents.Importance.Optional)
                                        {
                                            updateRequired = true;
                                        }

                                        if (hasVersionNumber)
                                            ProgressReport(-1, GetResource("ComponentRequiresUpdateVersion").Replace("%name%", fileComponent.FriendlyName).Replace("%version%", currentVersion), false);
                                        else
                                            ProgressReport(-1, GetResource("ComponentRequiresUpdate").Replace("%name%", fileComponent.FriendlyName), false);

                                        componentListTemp.Add(fileComponent);

                                        // No root mount device exists in this path, so null is
                                        // passed for it.
                                        IncludeRequiredComponents(fileComponent, ref componentListTemp, fileContents.FirmwareComponentList, fileContents.DevicePath, null);
                                    }
                                }
                            }

                            foreach (MatroxSv2FirmwareComponents.FirmwareComponent fileComponent in fileContents.CompleteFirmwareComponentList)
                            {
                                if (fileComponent.Name == OEM_VERSION_SUFFIX)
                                {
                                    if (string.IsNullOrWhiteSpace(fileComponent.VersionList[0]))
                                        break;

                                    version += fileComponent.VersionList[0];
                                    break;
                                }
                            }

                            // The suffix reported by the caller is appended to the current
                            // version, unless it is the Unknown text.
                            foreach (NameValuePair match in versionList)
                            {
                                if (match.Name.ToUpper() == OEM_VERSION_SUFFIX)
                                {
                                    if (match.Value == unknownVersionString)
                                        break;

                                    Version += match.Value;
                                    break;
                                }
                            }

                            // The selected components replace the package list, even when no
                            // update is required.
                            fileContents.FirmwareComponentList = componentListTemp;

                            if (!updateRequired)
                            {
                                result = UpdateReturnState.UpdateNotRequired;
                            }
                        }

                        // The version summary names both versions only on Success, and only when a
                        // Primary component supplied a new version.
                        if (result == UpdateReturnState.Success)
                        {
                            if (!string.IsNullOrWhiteSpace(version))
                                ProgressReport(-1, GetResource("FirmwareVersionUpdate").Replace("%current%", Version).Replace("%new%", version), false);
                        }
                        else
                        {
                            ProgressReport(-1, GetResource("FirmwareVersionNoUpdate").Replace("%current%", Version), false);
                        }
                    }

                    // Taken from the filtered list, so it counts only the components chosen for
                    // the update, children included.
                    totalComponentCount = fileContents.FirmwareComponentList.Count;

                    // Failures are cached too, so a later call repeats the same result until
                    // CanUpdateResultCached is cleared.
                    CanUpdateResultCached = true;
                    cachedCanUpdateResult = result;

                    if (result == UpdateReturnState.Success)
                    {
                        ProgressReport(100, GetResource("UpdateRequired"), false);
                    }
                }

                // Each entry recorded during detection is dismounted with the value 99999999
                // before the list is emptied.
                if (UpdaterMounts.Count > 0)
                {
                    foreach (string mount in UpdaterMounts)
                    {
                        DismountPartition(mount, 99999999);
                    }
                }

                UpdaterMounts.Clear();
            }
            catch (System.Exception)
            { 
                // Any exception, including one from a command delegate or a bad conversion, is
                // reported as a communication failure.
                result = UpdateReturnState.ErrorCommunicationFailed; 
            }

            return result;
        }

        /// <summary>
        /// Convenience form that supplies a 100-slot scratch array, so the detected child versions
        /// are thrown away after insertion.
        /// </summary>
        public void CheckForComponentChildren(List<MatroxSv2FirmwareComponents.FirmwareComponent> firmwareComponentList, string devicePath, int componentIndex, string rootMountDevice, bool onlyAddIfUpdateRequired, string requiredComponent = null)
        {
            string[] currentVersions = new string[100];
            this.CheckForComponentChildren(firmwareComponentList, devicePath, componentIndex, rootMountDevice, ref currentVersions, onlyAddIfUpdateRequired, requiredComponent);
        }

        public void CheckForComponentChildren(List<MatroxSv2FirmwareComponents.FirmwareComponent> firmwareComponentList, string devicePath, int componentIndex, string rootMountDevice, ref string[] currentVersions, bool onlyAddIfUpdateRequired = false, string requiredComponent = null)
        {
            // The parent is read once by position; later insertions go after it, so the reference
            // stays valid for the whole call.
            var component = firmwareComponentList[componentIndex];

            // Runs only for a parent with prototypes whose children were not already found, so
            // repeated calls do not insert duplicates.
            if (component.ChildPrototypeList.Count > 0 && !component.ChildrenFound)
            {
                List<string> lines;
                var childComponents = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();

                foreach (MatroxSv2FirmwareComponents.FirmwareComponent prototypeComponent in component.ChildPrototypeList)
                {
                    // The targeting test is on the parent; an untargeted parent is marked as found
                    // without running any prototype command.
                    if (!MatroxSv2FirmwareComponents.IsComponentTargetedMatch(component, this.ProductInformation))
                    {
                        component.ChildrenFound = true;
                        continue;
                    }

                    // %tools% becomes ToolsFolder and %parentindex% becomes the parent's
                    // ChildIndex before the index list command runs.
                    this.RunCommand(prototypeComponent.PrototypeIndexListCommand.Replace("%tools%", ToolsFolder).Replace("%parentindex%", component.ChildIndex), out lines);

                    // Success needs at least one index line followed by a final "0"; a failing or
                    // empty result leaves ChildrenFound unchanged for this prototype.
                    if (lines.Count <= 1 || lines[lines.Count - 1] != "0")
                    {
                        continue;
                    }

                    component.ChildrenFound = true;

                    // Items, usually ARPs, will have at least two lines. First the indecies, then "0" to indicate success.
                    for (int index = 0; index < lines.Count - 1; index++)
                    {
                        string indexString = lines[index].Trim();

                        if (string.IsNullOrWhiteSpace(indexString))
                        {
                            continue;
                        }

                        // Each index gets its own copy of the prototype, so the prototype itself
                        // keeps its placeholders.
                        MatroxSv2FirmwareComponents.FirmwareComponent newComponent = MatroxSv2FirmwareComponents.FirmwareComponent.Copy(prototypeComponent);

                        // For a prototype named "X" with index "2" under a parent with ChildIndex
                        // "1", the two options give Name "X-2-1" and FriendlyName "X 2 (1)".
                        if (newComponent.AppendIndex)
                        {
                            newComponent.FriendlyName += " " + indexString;
                            newComponent.Name += "-" + indexString;
                        }

                        if (newComponent.AppendParentName)
                        {
                            newComponent.FriendlyName += " (" + component.ChildIndex + ")";
                            newComponent.Name += "-" + component.ChildIndex;
                        }

                        // The index becomes this copy's ChildIndex, which its own children then
                        // receive as %parentindex%.
                        newComponent.ChildIndex = indexString;
                        newComponent.UpdateFileName = newComponent.UpdateFileName.Replace("%index%", indexString);
                        // The copy carries no index list command of its own.
                        newComponent.PrototypeIndexListCommand = string.Empty;

                        // VersionCommand was set to a prototype as well. Handle that here.
                        // Prototypes were designed to work with arp components only, so we need to check that we are dealing with Filesystem components.
                        if (newComponent is MatroxSv2FirmwareComponents.FileSystemComponent)
                        {
                            var fileSystemComponent = (MatroxSv2FirmwareComponents.FileSystemComponent)newComponent;
                            fileSystemComponent.VersionCommand = fileSystemComponent.VersionCommand.Replace("%index%", indexString).Replace("%parentindex%", component.ChildIndex).Replace("%source%", this.SourceFolder);

                            // We check for script component to handle the Command as well.
                            if (newComponent is MatroxSv2FirmwareComponents.ScriptComponent)
                            {
                                var scriptComponent = (MatroxSv2FirmwareComponents.ScriptComponent)newComponent;
                                scriptComponent.Command = scriptComponent.Command.Replace("%index%", indexString).Replace("%parentindex%", component.ChildIndex);
                            }
                        }

                        // The version is written into the first free slot past the end of the
                        // list, and moved into place only if the child is kept.
                        this.GetComponentVersion(newComponent, devicePath, rootMountDevice, out currentVersions[firmwareComponentList.Count]);

                        bool addComponent = true;

                        // In filtered mode a child is kept only if it needs an update (or
                        // update-all is set), or, when a required name is given, only if its name
                        // equals that name.
                        if (onlyAddIfUpdateRequired)
                        {
                            if (string.IsNullOrEmpty(requiredComponent))
                            {
                                addComponent = !MatroxSv2FirmwareComponents.ComponentVersionMatch(newComponent, currentVersions[firmwareComponentList.Count]) || updateAllSelectedComponents;
                            }
                            else
                            {
                                addComponent = newComponent.Name == requiredComponent;
                            }
                        }
    
                        // Slots from Count down to the insertion point shift up by one; for a
                        // parent at 2 in a five-item list, the first child goes to slot and
                        // position 3, and the second to 4, keeping discovery order.
                        if (addComponent)
                        {
                            childComponents.Add(newComponent);
    
                            string currentVersion = currentVersions[firmwareComponentList.Count];
                            for (int versionIndex = firmwareComponentList.Count; versionIndex > componentIndex + childComponents.Count; versionIndex--)
                            {
                                currentVersions[versionIndex] = currentVersions[versionIndex - 1];
                            }
    
                            currentVersions[componentIndex + childComponents.Count] = currentVersion;
    
                            firmwareComponentList.Insert(componentIndex + childComponents.Count, newComponent);
                        }
                        else if (!string.IsNullOrWhiteSpace(requiredComponent) && MatroxSv2FirmwareComponents.ComponentContainsChildRecursive(newComponent, requiredComponent))
                        {
                            addComponent = true;
    
                            foreach (MatroxSv2FirmwareComponents.FirmwareComponent existingComponent in firmwareComponentList)
                            {
                                // This is a substring test of each existing name within
                                // requiredComponent, not an equality test.
                                if (requiredComponent.Contains(existingComponent.Name))
                                {
                                    addComponent = false;
                                    break;
                                }
                            }
    
                            if (addComponent && !newComponent.ChildrenFound && newComponent.ChildPrototypeList.Count > 0)
                            {
                                // The child is appended only for its own expansion, and its
                                // children are found through the scratch-array form, so the
                                // caller's currentVersions is not updated for them.
                                firmwareComponentList.Add(newComponent);
                                CheckForComponentChildren(firmwareComponentList, devicePath, firmwareComponentList.Count - 1, rootMountDevice, onlyAddIfUpdateRequired, requiredComponent);
                                firmwareComponentList.Remove(newComponent);
                            }
                        }
                    }
                }

                // Adjusting the child components percentage to keep things symetric.
                if (childComponents.Count > 0)
                {
                    // The parent is counted as well when splitting the percentage.
                    int newPercentage = component.Percentage / (childComponents.Count + 1);
                    // Integer division drops the remainder; a parent at 30 with two children gives
                    // 10 to each of the three, and 31 would also give 10.
                    component.Percentage = newPercentage;

                    foreach (MatroxSv2FirmwareComponents.FirmwareComponent childComponent in childComponents)
                    {
                        childComponent.Percentage = newPercentage;
                    }
                }
            }
        }

        #endregion
    }
}
