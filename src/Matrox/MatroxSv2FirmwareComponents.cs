/*
 * Reads firmware update packages from a folder, checks their files and compares versions.
 * ReadContentsFile picks each signed contents XML file and hands it to ReadFile. ReadFile turns it
 * into an UpdatePackageContents that holds FirmwareComponent and SupportFile entries, fills in
 * derived versions and sizes, and may overlay OEM branding from a sibling ".oem" file.
 * ValidateComponents then checks each referenced file on disk against its declared size and MD5 or
 * SHA-256 hash. GetRequiredFilesList collects the file names and total byte count a package needs.
 * Static caches of validated entries and computed hashes, each guarded by its own
 * ReaderWriterLockSlim, are shared by every instance and thread, so each file is hashed once per
 * process and path.
 */
namespace Matrox
{
    /// <summary>
    /// Holds the package model types and the parsing, validation and version helpers. Most helpers
    /// are static and work only on their arguments and the static caches. The instance members are
    /// ReadFile, ReadContentsFile and ValidateComponents, and the only per-instance state is
    /// allowIPv6.
    /// </summary>
    public class MatroxSv2FirmwareComponents
    {
        public static bool ForceScpFileCopy = false;

        /// <summary>
        /// Set to true by ValidateComponents when a component named IPV6UPNPSUPPORT lists the
        /// version "true". Nothing in this class sets it back to false, so once one validated
        /// package turns it on, it stays on for the life of this instance.
        /// </summary>
        public bool allowIPv6 = false;

        /// <summary>
        /// The logger is named after the declaring type. ReadFile uses it to report a tag it could
        /// not convert or cast, and a component that has no group.
        /// </summary>
        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A process-wide list of components whose update file has already passed the size and hash
        /// check, matched by UpdateFileName. Later ValidateComponents calls skip files listed here.
        /// Nothing in this class removes entries, so a file that changes on disk after it passes is
        /// not checked again under the same name.
        /// </summary>
        private static System.Collections.Generic.List<FirmwareComponent> validatedComponentCacheList = new System.Collections.Generic.List<FirmwareComponent>();
        /// <summary>
        /// ValidateComponents takes the upgradeable read mode while it searches and validates, so
        /// only one thread at a time can be in that check-then-add section. It enters write mode
        /// from inside that mode when it appends. ReaderWriterLockSlim allows this nesting without
        /// recursion support.
        /// </summary>
        private static System.Threading.ReaderWriterLockSlim validatedComponentCacheListLocker = new System.Threading.ReaderWriterLockSlim();
        /// <summary>
        /// Support files that have already passed validation, matched by Name. It works like the
        /// component cache above, and entries are never removed here.
        /// </summary>
        private static System.Collections.Generic.List<SupportFile> validatedSupportFileCacheList = new System.Collections.Generic.List<SupportFile>();
        private static System.Threading.ReaderWriterLockSlim validatedSupportFileCacheListLocker = new System.Threading.ReaderWriterLockSlim();
        /// <summary>
        /// Caches MD5 hex strings by the exact path string given to GetFileInfo. The same file
        /// reached through a different spelling of its path, for example with or without a doubled
        /// separator, gets its own entry and is hashed again.
        /// </summary>
        private static System.Collections.Generic.List<NameValuePair> fileMd5List = new System.Collections.Generic.List<NameValuePair>();
        private static System.Threading.ReaderWriterLockSlim fileMd5ListLocker = new System.Threading.ReaderWriterLockSlim();
        /// <summary>
        /// The SHA-256 counterpart of fileMd5List. It has its own lock, so an MD5 computation and a
        /// SHA-256 computation can run at the same time.
        /// </summary>
        private static System.Collections.Generic.List<NameValuePair> fileSha256List = new System.Collections.Generic.List<NameValuePair>();
        private static System.Threading.ReaderWriterLockSlim fileSha256ListLocker = new System.Threading.ReaderWriterLockSlim();

        /// <summary>
        /// Chooses the comparison that VersionMatchesCondition applies and that
        /// ComponentVersionMatch combines across a component's listed versions. ReadFile maps the
        /// UPDATECONDITION text NOTEQUAL to DoesNotEqual and EQUALORGREATER to
        /// EqualOrGreaterVersion. Any other text, or no tag at all, leaves the Equals value set by
        /// the FirmwareComponent constructor.
        /// </summary>
        public enum UpdateToCondition
        {
            /// <summary>
            /// Applies the update if the firmware version is blank or does not match what we expect
            /// </summary>
            Equals,
            /// <summary>
            /// Applies the update if the current version does not equal the listed version
            /// This is a special condition for shared bootloaders (ie 5.4.0 and 5.4.1 require same versions on each)
            /// </summary>
            DoesNotEqual,
            /// <summary>
            /// Applies the update if the current version is equal or greater than the update version
            /// </summary>
            EqualOrGreaterVersion
        }

        /// <summary>
        /// ReadFile sets this from a PASSWORD element, comparing its text case-insensitively.
        /// "default" gives Default, "control" gives Control, and any other text, including empty
        /// text, gives Full. None stays as the default value when the element is absent.
        /// </summary>
        public enum PasswordSupport
        {
            None,
            Default,
            Full,
            Control
        }

        /// <summary>
        /// When ReadFile reads a PRIMARYCOMPONENT tag, it demotes any component already marked
        /// Primary in the list to Required. If no component ends up Primary, the last listed
        /// component is promoted at the end of parsing. Required is the default value, so a
        /// component with neither tag counts as Required.
        /// </summary>
        public enum Importance
        {
            /// <summary>
            /// This firmware component is required and its failure is critical, but it is not the primary component
            /// </summary>
            Required,
            /// <summary>
            /// This firmware component is the firmware version that it is being updated and its failure is critical
            /// </summary>
            Primary,
            /// <summary>
            /// This firmware component is optional and its failure will not halt the update process
            /// </summary>
            Optional
        }

        /// <summary>
        /// One parsed contents file: its product identity, before-update actions, support files and
        /// firmware components. OriginalProductInformation comes from the contents XML, and
        /// OemProductInformation is filled only when a valid ".oem" file is found. The read-only
        /// branding properties prefer the OEM value whenever it is present.
        /// </summary>
        public class UpdatePackageContents
        {
            /// <summary>
            /// Creates every list up front so that ReadFile can add to them without null checks.
            /// CompleteFirmwareComponentList is not created here; ReadFile and Copy assign it.
            /// </summary>
            public UpdatePackageContents()
            {
                FirmwareComponentList = new System.Collections.Generic.List<FirmwareComponent>();
                SupportFileList = new System.Collections.Generic.List<MatroxSv2FirmwareComponents.SupportFile>();
                ProductIdentifierList = new System.Collections.Generic.List<string>();
                ExcludedPcbRevisionList = new System.Collections.Generic.List<string>();
                OriginalProductInformation = new CustomizableInformation();
                OemProductInformation = new CustomizableInformation();
                ServicesToStopBeforeUpdate = new System.Collections.Generic.List<string>();
                ServicesToStartBeforeUpdate = new System.Collections.Generic.List<string>();
                CommandsToRunBeforeUpdate = new System.Collections.Generic.List<string>();
            }

            /// <summary>
            /// Only the file name, without the folder. ReadFile cuts the path at its last
            /// separator, and GetRequiredFilesList derives the ".sig" and ".oem" names from this
            /// value.
            /// </summary>
            public string FileName { get; set; }
            /// <summary>
            /// ReadFile opens a read-only FileStream on the contents file and stores it here. That
            /// constructor shares the file for reading only, so other readers can still open it but
            /// writers cannot.
            /// </summary>
            public System.IO.FileStream FileLock { get; set; }
            /// <summary>
            /// Derived in ReadFile. It is the first version of the Primary component or, failing
            /// that, the first version of the first component, with the first version of any
            /// OEM_VERSION_SUFFIX component appended. For example, "5.4.1" plus a suffix "-b" gives
            /// "5.4.1-b".
            /// </summary>
            public string Version { get; set; }
            public MatroxSv2FirmwareComponents.PasswordSupport PasswordProtected { get; set; }
            /// <summary>
            /// Filled from repeated PRODUCTIDENTIFIER elements. ReadFile only considers an OEM
            /// overlay when this list has at least one entry.
            /// </summary>
            public System.Collections.Generic.List<string> ProductIdentifierList { get; set; }
            public System.Collections.Generic.List<string> ExcludedPcbRevisionList { get; set; }
            public string UnbrandedProductIdentifier { get; set; }
            /// <summary>
            /// Parsed with Convert.ToInt32 outside any per-tag handler. Non-numeric text therefore
            /// aborts the whole file with an XmlParseException instead of being skipped.
            /// </summary>
            public int MaximumHardwareVersion { get; set; }
            public int MinimumHardwareVersion { get; set; }
            public string DevicePath { get; set; }
            /// <summary>
            /// The components that took part in ReadFile's checks. Entries whose file was missing
            /// or failed the image check have been removed, and prototypes are kept out of this
            /// list.
            /// </summary>
            public System.Collections.Generic.List<FirmwareComponent> FirmwareComponentList { get; set; }
            /// <summary>
            /// A separate list built at the end of ReadFile that holds the same component objects
            /// as FirmwareComponentList. Removing an entry from one list does not remove it from
            /// the other, but a change to a shared component object is seen through both.
            /// </summary>
            public System.Collections.Generic.List<FirmwareComponent> CompleteFirmwareComponentList { get; set; }
            public System.Collections.Generic.List<SupportFile> SupportFileList { get; set; }

            /// <summary>
            /// Returns the OEM value unless it is null, empty or whitespace, in which case it falls
            /// back to OriginalProductInformation. For example, an OEM identifier of "  " yields
            /// the identifier from the contents file. The Manufacturer, ManufacturerUrl and
            /// ModelUrl properties below follow the same rule.
            /// </summary>
            public string UpnpIdentifier
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(OemProductInformation.UpnpIdentifier))
                    {
                        return OriginalProductInformation.UpnpIdentifier;
                    }
                    else
                    {
                        return OemProductInformation.UpnpIdentifier;
                    }
                }
            }
            public string Manufacturer
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(OemProductInformation.Manufacturer))
                    {
                        return OriginalProductInformation.Manufacturer;
                    }
                    else
                    {
                        return OemProductInformation.Manufacturer;
                    }
                }
            }
            public string ManufacturerUrl
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(OemProductInformation.ManufacturerUrl))
                    {
                        return OriginalProductInformation.ManufacturerUrl;
                    }
                    else
                    {
                        return OemProductInformation.ManufacturerUrl;
                    }
                }
            }
            /// <summary>
            /// Unlike the string properties, this tests the count rather than blankness. An OEM
            /// list with at least one entry wins even if those entries are blank, and ReadFile only
            /// installs an OEM model list after checking that none of its entries is blank.
            /// </summary>
            public System.Collections.Generic.List<string> ModelList
            {
                get
                {
                    if (OemProductInformation.ModelList.Count > 0)
                    {
                        return OemProductInformation.ModelList;
                    }
                    else
                    {
                        return OriginalProductInformation.ModelList;
                    }
                }
            }
            public string ModelUrl
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(OemProductInformation.ModelUrl))
                    {
                        return OriginalProductInformation.ModelUrl;
                    }
                    else
                    {
                        return OemProductInformation.ModelUrl;
                    }
                }
            }

            /// <summary>
            /// Filled from the top-level branding elements of the contents file. If no
            /// UPNPIDENTIFIER is given, ReadFile puts in a fixed default identifier so that this
            /// value is never blank after parsing.
            /// </summary>
            public CustomizableInformation OriginalProductInformation { get; set; }
            /// <summary>
            /// Stays as the empty instance made by the constructor unless ReadFile finds a valid
            /// ".oem" file. In that case all of its fields are replaced together, never field by
            /// field.
            /// </summary>
            public CustomizableInformation OemProductInformation { get; set; }
            /// <summary>
            /// Filled from the SERVICE and STOPSERVICE children of a BEFOREUPDATE element. Both tag
            /// names land in this one list.
            /// </summary>
            public System.Collections.Generic.List<string> ServicesToStopBeforeUpdate { get; set; }
            public System.Collections.Generic.List<string> ServicesToStartBeforeUpdate { get; set; }
            /// <summary>
            /// Filled from the RUN children of BEFOREUPDATE. A top-level RUN element with children
            /// instead becomes a ScriptComponent.
            /// </summary>
            public System.Collections.Generic.List<string> CommandsToRunBeforeUpdate { get; set; }
            public bool RequiresEula { get; set; }
            public bool NewServiceStack { get; set; }
            /// <summary>
            /// ReadFile never sets this or PostRequisiteUpdatePackage. Copy duplicates them
            /// recursively when they are present.
            /// </summary>
            public UpdatePackageContents PreRequisiteUpdatePackage { get; set; }
            public string PreRequisiteUpdateVersion { get; set; } // Used when we should only attempt to update a file with a specific version
            public UpdateToCondition PreRequisiteUpdateToCondition { get; set; }
            public UpdatePackageContents PostRequisiteUpdatePackage { get; set; }
            public bool SuppressFinalReboot { get; set; }

            public override string ToString()
            {
                return FileName;
            }
        }

        /// <summary>
        /// One auxiliary file named in a SUPPORTFILE element. ValidateComponents first compares
        /// Size with the length on disk, then compares the SHA-256 hash if SHA256 is not blank, and
        /// otherwise the MD5 hash. ReadFile keeps an entry only when both FILE and MD5 are present,
        /// so an entry that gives only SHA256 is dropped while the file is read.
        /// </summary>
        public class SupportFile
        {
            public string Name { get; set; }
            public long Size { get; set; }
            public string MD5 { get; set; }
            public string SHA256 { get; set; }
            /// <summary>
            /// Set by ValidateComponents before it hashes the file, whatever the result of the
            /// check.
            /// </summary>
            public System.IO.FileStream FileLock { get; set; }

            public override string ToString()

            {
                return Name;
            }
        }

        /// <summary>
        /// One update step read from a component element such as FILESYSTEM, PARTITION or SERVICE.
        /// The constructor gives every list a new empty instance and the string keys an empty
        /// value, so later code can add to them and compare them without null checks. The update
        /// condition starts as Equals.
        /// </summary>
        public class FirmwareComponent
        {
            public FirmwareComponent()
            {
                Name = string.Empty;
                Tag = string.Empty;
                VersionList = new System.Collections.Generic.List<string>();
                RequiredAfterList = new System.Collections.Generic.List<string>();
                RequiredBeforeList = new System.Collections.Generic.List<string>();
                ContainsList = new System.Collections.Generic.List<string>();
                ChildPrototypeList = new System.Collections.Generic.List<FirmwareComponent>();
                ChildIndex = string.Empty;
                RequiresUpdateCondition = UpdateToCondition.Equals;
                DeleteEntry = new System.Collections.Generic.List<string>();
            }

            public string Name { get; set; }
            public string FriendlyName { get; set; }
            public string Tag { get; set; }
            public string TargetDeviceIdentifier { get; set; }
            public string Group { get; set; }
            public string Path { get; set; }
            public long Size { get; set; }
            /// <summary>
            /// The expected versions. ReadFile may replace the first entry when it holds one of the
            /// tokens %filemd5%, %fileidentity% or %filecontents%. Several of ReadFile's steps read
            /// entry 0 directly, so components that reach those steps need at least one VERSION
            /// tag.
            /// </summary>
            public System.Collections.Generic.List<string> VersionList { get; set; }
            public MatroxSv2FirmwareComponents.UpdateToCondition RequiresUpdateCondition { get; set; }
            public bool UnknownVersionDetected { get; set; }
            public Importance ComponentImportance { get; set; }
            public string UpdateFileName { get; set; }
            public string UpdateFileMD5 { get; set; }
            public string UpdateFileSha256 { get; set; }
            /// <summary>
            /// Set only by the presence of a LATER tag; its text is ignored.
            /// </summary>
            public bool CanBePerformedLater { get; set; }
            public System.Collections.Generic.List<string> RequiredBeforeList { get; set; }
            public int RequiredBeforeIndex { get; set; }
            public System.Collections.Generic.List<string> RequiredAfterList { get; set; }
            public bool MustUpdateWhileCurrentBoot { get; set; }
            public bool MustUpdateWhileNotCurrentBoot { get; set; }
            public int Percentage { get; set; }
            /// <summary>
            /// ReadFile turns 0, which is also the value when no WEIGHT tag is given, into 1. Every
            /// parsed component therefore has a weight of at least 1 unless a negative value is
            /// given.
            /// </summary>
            public int Weight { get; set; }
            /// <summary>
            /// Set by a SKIPVALIDATION tag. ReadFile also sets it for every NETWORK component,
            /// before that component's tags are read.
            /// </summary>
            public bool SkipValidation { get; set; }
            public System.Collections.Generic.List<string> ContainsList { get; set; }
            /// <summary>
            /// Filled by CHILD tags, which hold references to prototype objects rather than copies.
            /// FirmwareComponent.Copy keeps the same list, so every copy shares these prototypes.
            /// </summary>
            public System.Collections.Generic.List<FirmwareComponent> ChildPrototypeList { get; set; }
            /// <summary>
            /// When this is non-blank, ReadFile treats the component as a prototype. It goes into
            /// the local prototype list that CHILD tags search, not into FirmwareComponentList.
            /// </summary>
            public string PrototypeIndexListCommand { get; set; }
            public bool ChildrenFound { get; set; }
            public string ChildIndex { get; set; }
            public bool CanDetectChildrenWhenOutdated { get; set; }
            public bool AppendParentName { get; set; }
            /// <summary>
            /// ReadFile sets this to true for each component before reading its tags. A SIMPLECHILD
            /// tag then clears it.
            /// </summary>
            public bool AppendIndex { get; set; }
            public bool RebootAfterUpdate { get; set; }
            public bool RebootRequired { get; set; }
            public bool FileRequiredToGetVersion { get; set; }
            public bool Completed { get; set; }
            /// <summary>
            /// ValidateComponents opens a read-only stream on the update file here before hashing
            /// it, and only for components that declare MD5 or SHA256.
            /// </summary>
            public System.IO.FileStream FileLock { get; set; }
            public bool Sign { get; set; }
            public System.Collections.Generic.List<string> DeleteEntry { get; set; }
            /// <summary>
            /// Set by FILEREQUIRED. IsComponentTargetedMatch and GetRequiredFilesList then test
            /// File.Exists on Name, which is resolved against the process's current directory, not
            /// against the source folder.
            /// </summary>
            public bool RequiresComponentNameFileToExist { get; set; }
            public bool UpdateCausesReboot { get; set; }

            // Indicates the component was intended to be updated by the proto entry in the update package.
            public bool AddedByParent { get; set; }

            /// <summary>
            /// Makes a per-device copy of the same concrete subclass. The type tests must check
            /// PartitionInformation and the FileSystemComponent family before the plain base case,
            /// and inside that family the subclasses before FileSystemComponent itself. VersionList
            /// and ServiceNameList get new lists with the same entries, so editing a version on one
            /// copy leaves the others alone. The other lists are shared references.
            /// UnknownVersionDetected, ChildrenFound, Completed, RebootRequired, AddedByParent and
            /// FileLock are not copied and keep their default values in the new object.
            /// </summary>
            public static FirmwareComponent Copy(FirmwareComponent copyFromComponent)
            {
                FirmwareComponent fwComponent = null;

                if (copyFromComponent is PartitionInformation)
                {
                    fwComponent = new PartitionInformation();
                }
                else if (copyFromComponent is FileSystemImageComponent || copyFromComponent is FileSystemComponent || copyFromComponent is ScriptComponent)
                {
                    // Both FileSystemImageComponent and ScriptComponent derive from
                    // FileSystemComponent. Testing them here first lets the shared
                    // FileSystemComponent fields after this if-else be copied once through a
                    // single cast.
                    if (copyFromComponent is FileSystemImageComponent)
                    {
                        fwComponent = new FileSystemImageComponent();
                        ((FileSystemImageComponent)fwComponent).ExtractedSize = ((FileSystemImageComponent)copyFromComponent).ExtractedSize;
                        ((FileSystemImageComponent)fwComponent).FilesToPreserveList = ((FileSystemImageComponent)copyFromComponent).FilesToPreserveList;
                    }
                    else if(copyFromComponent is ScriptComponent)
                    {
                        fwComponent = new ScriptComponent();
                        ((ScriptComponent)fwComponent).Command = ((ScriptComponent)copyFromComponent).Command;
                    }
                    else
                    {
                        fwComponent = new FileSystemComponent();
                        ((FileSystemComponent)fwComponent).FilesToPreserveList = ((FileSystemComponent)copyFromComponent).FilesToPreserveList;
                    }
                    ((FileSystemComponent)fwComponent).VersionCommand = ((FileSystemComponent)copyFromComponent).VersionCommand;
                    ((FileSystemComponent)fwComponent).LegacyVersionCommand = ((FileSystemComponent)copyFromComponent).LegacyVersionCommand;
                    ((FileSystemComponent)fwComponent).MountFolder = ((FileSystemComponent)copyFromComponent).MountFolder;
                    ((FileSystemComponent)fwComponent).RpmInstalledFile = ((FileSystemComponent)copyFromComponent).RpmInstalledFile;
                    ((FileSystemComponent)fwComponent).RpmPackageName = ((FileSystemComponent)copyFromComponent).RpmPackageName;
                    ((FileSystemComponent)fwComponent).RpmExtraParameters = ((FileSystemComponent)copyFromComponent).RpmExtraParameters;
                }
                else if (copyFromComponent is NetworkAddress)
                {
                    fwComponent = new NetworkAddress();
                    ((NetworkAddress)fwComponent).MacAddress = ((NetworkAddress)copyFromComponent).MacAddress;
                    ((NetworkAddress)fwComponent).CurrentAddress = ((NetworkAddress)copyFromComponent).CurrentAddress;
                }
                else if (copyFromComponent is ServiceComponent)
                {
                    fwComponent = new ServiceComponent();
                    // The ServiceComponent constructor has already created an empty
                    // ServiceNameList. Adding each name gives the copy its own list instead of
                    // sharing the source list.
                    foreach (string servName in ((ServiceComponent)copyFromComponent).ServiceNameList)
                    {
                        ((ServiceComponent)fwComponent).ServiceNameList.Add(servName);
                    }
                }
                else
                {
                    fwComponent = new FirmwareComponent();
                }

                fwComponent.AppendParentName = copyFromComponent.AppendParentName;
                fwComponent.AppendIndex = copyFromComponent.AppendIndex;
                fwComponent.CanBePerformedLater = copyFromComponent.CanBePerformedLater;
                fwComponent.CanDetectChildrenWhenOutdated = copyFromComponent.CanDetectChildrenWhenOutdated;
                fwComponent.ChildIndex = copyFromComponent.ChildIndex;
                // This and ContainsList, RequiredAfterList, RequiredBeforeList and DeleteEntry
                // below are reference assignments. Adding to one of these lists on a copy changes
                // the source and every other copy too.
                fwComponent.ChildPrototypeList = copyFromComponent.ChildPrototypeList;
                fwComponent.ComponentImportance = copyFromComponent.ComponentImportance;
                fwComponent.ContainsList = copyFromComponent.ContainsList;
                fwComponent.Group = copyFromComponent.Group;
                fwComponent.MustUpdateWhileCurrentBoot = copyFromComponent.MustUpdateWhileCurrentBoot;
                fwComponent.MustUpdateWhileNotCurrentBoot = copyFromComponent.MustUpdateWhileNotCurrentBoot;
                fwComponent.Name = copyFromComponent.Name;
                fwComponent.FriendlyName = copyFromComponent.FriendlyName;
                fwComponent.Tag = copyFromComponent.Tag;
                fwComponent.Path = copyFromComponent.Path;
                fwComponent.Percentage = copyFromComponent.Percentage;
                fwComponent.PrototypeIndexListCommand = copyFromComponent.PrototypeIndexListCommand;
                fwComponent.RequiredAfterList = copyFromComponent.RequiredAfterList;
                fwComponent.TargetDeviceIdentifier = copyFromComponent.TargetDeviceIdentifier;
                fwComponent.RequiresComponentNameFileToExist = copyFromComponent.RequiresComponentNameFileToExist;
                fwComponent.Size = copyFromComponent.Size;
                fwComponent.SkipValidation = copyFromComponent.SkipValidation;
                fwComponent.UpdateFileMD5 = copyFromComponent.UpdateFileMD5;
                fwComponent.UpdateFileSha256 = copyFromComponent.UpdateFileSha256;
                fwComponent.UpdateFileName = copyFromComponent.UpdateFileName;
                // The constructor's new empty VersionList is filled entry by entry. This is what
                // lets Copy(UpdatePackageContents) change a component's versions per system
                // without affecting the package that was read.
                foreach (string str in copyFromComponent.VersionList)
                {
                    fwComponent.VersionList.Add(str);
                }
                fwComponent.RequiresUpdateCondition = copyFromComponent.RequiresUpdateCondition;
                fwComponent.Weight = copyFromComponent.Weight;
                fwComponent.RequiredBeforeList = copyFromComponent.RequiredBeforeList;
                fwComponent.RebootAfterUpdate = copyFromComponent.RebootAfterUpdate;
                fwComponent.FileRequiredToGetVersion = copyFromComponent.FileRequiredToGetVersion;
                fwComponent.RequiredBeforeIndex = copyFromComponent.RequiredBeforeIndex;
                fwComponent.Sign = copyFromComponent.Sign;
                fwComponent.DeleteEntry = copyFromComponent.DeleteEntry;
                fwComponent.UpdateCausesReboot = copyFromComponent.UpdateCausesReboot;

                return fwComponent;
            }

            public override string ToString()

            {
                return Name;
            }
        }

        /// <summary>
        /// A component with a version command and mount and package details. ReadFile replaces the
        /// tokens %filesize% and %blocksize% in VersionCommand with values computed from the update
        /// file's size on disk.
        /// </summary>
        public class FileSystemComponent : FirmwareComponent
        {
            public FileSystemComponent()
            {
                FilesToPreserveList = new System.Collections.Generic.List<string>();
            }

            public string VersionCommand { get; set; }
            public string LegacyVersionCommand { get; set; }
            public string MountFolder { get; set; }
            public System.Collections.Generic.List<string> FilesToPreserveList { get; set; }
            public string RpmInstalledFile { get; set; }
            public string RpmPackageName { get; set; }
            public string RpmExtraParameters { get; set; }
        }

        /// <summary>
        /// ExtractedSize is set from an EXTRACTEDSIZE tag. That tag is only accepted on a
        /// FILESYSTEMIMAGE element; on any other element the cast fails, the error is logged and
        /// the tag is skipped.
        /// </summary>
        public class FileSystemImageComponent : FileSystemComponent
        {
            public long ExtractedSize { get; set; }
        }

        /// <summary>
        /// Built from a top-level RUN element that has children. Because it derives from
        /// FileSystemComponent, it also accepts the version-command and package tags.
        /// </summary>
        public class ScriptComponent : FileSystemComponent
        {
            public string Command { get; set; }
        }

        public class PartitionInformation : FirmwareComponent
        {
             
        }

        /// <summary>
        /// Built from NETWORK elements. ReadFile marks these with SkipValidation before reading
        /// their tags.
        /// </summary>
        public class NetworkAddress : FirmwareComponent
        {
            public string CurrentAddress { get; set; }
            public string MacAddress { get; set; }
        }

        /// <summary>
        /// Collects SERVICENAME tags. The constructor creates the list so that ReadFile and Copy
        /// can add to it directly.
        /// </summary>
        public class ServiceComponent : FirmwareComponent
        {
            public ServiceComponent()
            {
                ServiceNameList = new System.Collections.Generic.List<string>();
            }
            public System.Collections.Generic.List<string> ServiceNameList { get; set; }
        }


        /// <summary>
        /// Returns false at once for a blank current version. For DoesNotEqual, the result starts
        /// as true and is ANDed across the listed versions, so it stays true only if the current
        /// version differs from every listed one. For the other conditions, the result starts as
        /// false and is ORed, so any listed version that matches is enough. For example, with the
        /// list {5.4.0, 5.4.1}, a current version of 5.4.1 gives false under DoesNotEqual and true
        /// under Equals. An empty VersionList gives true for DoesNotEqual and false otherwise.
        /// </summary>
        public static bool ComponentVersionMatch(FirmwareComponent firmwareComponent, string currentVersion)
        {
            bool result = false;

            if (string.IsNullOrWhiteSpace(currentVersion))
            {
                return false;
            }

            if (firmwareComponent.RequiresUpdateCondition == UpdateToCondition.DoesNotEqual)
            {
                result = true;
            }

            foreach (string componentVersion in firmwareComponent.VersionList)
            {
                if (firmwareComponent.RequiresUpdateCondition == UpdateToCondition.DoesNotEqual)
                {
                    result &= VersionMatchesCondition(componentVersion, currentVersion, firmwareComponent.RequiresUpdateCondition);
                }
                else
                {
                    result |= VersionMatchesCondition(componentVersion, currentVersion, firmwareComponent.RequiresUpdateCondition);
                }
            }

            return result;
        }

        /// <summary>
        /// Compares one listed version with the current version under one condition. Dashes are
        /// turned into dots on both sides first, so "5-4-1" and "5.4.1" count as equal. Equals and
        /// DoesNotEqual are exact, case-sensitive string tests. EqualOrGreaterVersion compares the
        /// parts one number at a time.
        /// </summary>
        public static bool VersionMatchesCondition(string componentVersion, string currentVersion, UpdateToCondition condition)
        {
            if (componentVersion.Contains("-"))
            {
                componentVersion = componentVersion.Replace('-', '.');
            }
            if (currentVersion.Contains("-"))
            {
                currentVersion = currentVersion.Replace('-', '.');
            }
            bool result = false;

            switch (condition)
            {
                case UpdateToCondition.DoesNotEqual:
                    result = currentVersion != componentVersion || string.IsNullOrEmpty(currentVersion);
                    break;
                case UpdateToCondition.EqualOrGreaterVersion:
                    // Starts as true, so versions that match part for part, such as 5.4 against
                    // 5.4.0, count as equal or greater.
                    bool isNew = true;

                    System.Collections.Generic.List<int> currentVersionValues = new System.Collections.Generic.List<int>();
                    string[] currentVersionArray = currentVersion.Split('.');
                    System.Collections.Generic.List<int> updateVersionValues = new System.Collections.Generic.List<int>();

                    // A part of the listed version that is not numeric counts as 0. For example,
                    // "5.4.beta" is compared as 5, 4, 0.
                    foreach (string token in componentVersion.Split('.'))
                    {
                        int intValue;
                        if (int.TryParse(token, out intValue))
                        {
                            updateVersionValues.Add(intValue);
                        }
                        else
                        {
                            updateVersionValues.Add(0);
                        }
                    }

                    int depth = (currentVersionArray.Length > updateVersionValues.Count) ? currentVersionArray.Length : updateVersionValues.Count;
                    for (int i = 0; i < depth; i++)
                    {
                        int currentVersionValue = 0;
                        int updateVersionValue = 0;
                        if (i < currentVersionArray.Length)
                        {
                            // When int.TryParse fails it sets the out value to 0, so a non-numeric
                            // part of the current version also counts as 0.
                            int.TryParse(currentVersionArray[i], out currentVersionValue);
                        }
                        if (i < updateVersionValues.Count)
                        {
                            updateVersionValue = updateVersionValues[i];
                        }

                        // The first part that differs decides the result. A higher listed part
                        // means the current version is older, so the condition fails; a lower
                        // listed part means the current version is newer, so the loop stops with
                        // the condition still met.
                        if (updateVersionValue > currentVersionValue)
                        {
                            isNew = false;
                            break;
                        }
                        else if (updateVersionValue < currentVersionValue)
                        {
                            break;
                        }
                    }

                    if (isNew)
                    {
                        result = true;
                    }

                    break;
                default:
                    if (currentVersion == componentVersion)
                    {
                        result = true;
                    }

                    break;
            }

            return result;
        }

        /// <summary>
        /// Lists the files a package needs, in this order: the contents file, its signature, an
        /// optional ".oem" file, the support files or a fixed fallback set, and then each
        /// component's files. Sizes are summed into totalFileSize: support files and update files
        /// count their declared Size, while the fallback files, name files and wildcard children
        /// count their length on disk. The contents, signature and OEM files are listed but not
        /// added to the total.
        /// </summary>
        public static System.Collections.Generic.List<string> GetRequiredFilesList(UpdatePackageContents fileContents, string sourceFolder, bool includeAllComponentFiles, out long totalFileSize)
        {
            totalFileSize = 0;
            System.Collections.Generic.List<string> fileList = new System.Collections.Generic.List<string>();

            fileList.Add(fileContents.FileName);
            // Derives the signature name: "pkg.xml" becomes "pkg.xml.sig", and "pkg.xml.prq"
            // becomes "pkg.xml.sig.prq". The ".oem" name is always built from the stripped name,
            // so the same "pkg.xml.oem" serves both forms.
            string contentsSigFileName = fileContents.FileName;
            bool signIsPrq = false;
            if (contentsSigFileName.EndsWith(".prq"))
            {
                contentsSigFileName = contentsSigFileName.Substring(0, contentsSigFileName.Length - 4);
                signIsPrq = true;
            }
            string contentSigFile = contentsSigFileName + ".sig" + (signIsPrq ? ".prq" : string.Empty);
            fileList.Add(contentSigFile);
            // FileName holds no folder, so this File.Exists call is resolved against the process's
            // current directory.
            if (System.IO.File.Exists(contentsSigFileName + ".oem"))
            {
                fileList.Add(contentsSigFileName + ".oem");
            }

            // Packages that list support files use their declared sizes. Otherwise three fixed
            // files are measured in the current directory, and FileInfo.Length throws
            // FileNotFoundException if any of them is missing there.
            if (fileContents.SupportFileList.Count > 0)
            {
                foreach (SupportFile supportFile in fileContents.SupportFileList)
                {
                    fileList.Add(supportFile.Name);
                    totalFileSize += supportFile.Size;
                }
            }
            else
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo("Tools.tar.gz");
                totalFileSize += fileInfo.Length;
                fileList.Add("Tools.tar.gz");
                fileInfo = new System.IO.FileInfo("log4net.dll");
                totalFileSize += fileInfo.Length;
                fileList.Add("log4net.dll");
                fileInfo = new System.IO.FileInfo("CoreUpdater.dll");
                totalFileSize += fileInfo.Length;
                fileList.Add("CoreUpdater.dll");
            }

            // The two loops differ only in their source list. CompleteFirmwareComponentList is the
            // list built when the package was read, while FirmwareComponentList is the working
            // list that callers may change.
            if (includeAllComponentFiles)
            {
                foreach (FirmwareComponent firmwareComponent in fileContents.CompleteFirmwareComponentList)
                {
                    // A name file is only listed when it exists in the current directory, and its
                    // length on disk is counted rather than a declared size.
                    if (firmwareComponent.RequiresComponentNameFileToExist && System.IO.File.Exists(firmwareComponent.Name))
                    {
                        fileList.Add(firmwareComponent.Name);
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(firmwareComponent.Name);
                        totalFileSize += fileInfo.Length;
                    }
                    if (!string.IsNullOrWhiteSpace(firmwareComponent.UpdateFileName))
                    {
                        // Several components can name the same update file. The Contains check
                        // lists it and counts its Size only once.
                        if (!fileList.Contains(firmwareComponent.UpdateFileName))
                        {
                            fileList.Add(firmwareComponent.UpdateFileName);
                            totalFileSize += firmwareComponent.Size;
                        }
                        // For a plain file name, the name is already listed, so the call adds
                        // nothing for the component itself. It then walks the component's child
                        // prototypes and adds their files.
                        AddChildComponentFiles(fileList, firmwareComponent, sourceFolder, ref totalFileSize);
                    }
                }
            }
            else
            {
                // Get a complete list of files required
                foreach (FirmwareComponent firmwareComponent in fileContents.FirmwareComponentList)
                {
                    if (firmwareComponent.RequiresComponentNameFileToExist && System.IO.File.Exists(firmwareComponent.Name) )
                    {
                        fileList.Add(firmwareComponent.Name);
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(firmwareComponent.Name);
                        totalFileSize += fileInfo.Length;
                    }
                    if (!string.IsNullOrWhiteSpace(firmwareComponent.UpdateFileName))
                    {
                        if (!fileList.Contains(firmwareComponent.UpdateFileName))
                        {
                            fileList.Add(firmwareComponent.UpdateFileName);
                            totalFileSize += firmwareComponent.Size;
                        }
                        AddChildComponentFiles(fileList, firmwareComponent, sourceFolder, ref totalFileSize);
                    }
                }
            }

            

            return fileList;
        }

        /// <summary>
        /// Adds a component's file, and then recursively those of its child prototypes, without
        /// duplicates. A name containing %index% becomes a wildcard, and every matching file is
        /// listed by bare name with its length on disk. For example, "ldr_%index%.bin" becomes
        /// "ldr_*.bin", which could match ldr_0.bin and ldr_1.bin. Any other name is added with its
        /// declared Size if it is not already present.
        /// </summary>
        private static void AddChildComponentFiles(System.Collections.Generic.List<string> fileList, FirmwareComponent firmwareComponent, string sourceFolder, ref long totalFileSize)
        {
            string fileName = firmwareComponent.UpdateFileName;
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                // Same file name can be used in multiple components (TFTP loader for instance) so if the file is already in the list ignore this copy
                if (fileName.Contains("%index%"))
                {
                    fileName = fileName.Replace("%index%", "*");

                    string[] filenames = null;
                    try
                    {
                        filenames = System.IO.Directory.GetFiles(sourceFolder, fileName);
                    }
                    // Avoid errors here, so if instead called by QuickUpdate might not have the AdminFiles folder in sourceFolder used below
                    catch { }

                    // The result is null only when the first listing threw, for example because
                    // the folder does not exist. A folder with no matches returns an empty array
                    // and does not trigger the fallback to the assembly's folder.
                    if (filenames == null)
                    {
                        try
                        {
                            string tempSourceFolder = System.Reflection.Assembly.GetExecutingAssembly().Location;
                            // Keeps the path up to and including its last separator, so the
                            // executing assembly's folder is searched with the same wildcard.
                            tempSourceFolder = tempSourceFolder.Substring(0, tempSourceFolder.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                            filenames = System.IO.Directory.GetFiles(tempSourceFolder, fileName);
                        }
                        catch { }
                    }

                    foreach (string childFilename in filenames)
                    {
                        // Only the bare file name is stored, so it compares equal to names added
                        // elsewhere in the list, which also have no folder.
                        string testName = childFilename.Substring(childFilename.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                        if (!fileList.Contains(testName))
                        {
                            fileList.Add(testName);
                            System.IO.FileInfo fileInfo = new System.IO.FileInfo(childFilename);
                            totalFileSize += fileInfo.Length;
                        }
                    }
                }
                else if(!fileList.Contains(firmwareComponent.UpdateFileName))
                {
                    fileList.Add(firmwareComponent.UpdateFileName);
                    totalFileSize += firmwareComponent.Size;
                }
            }
            // ReadFile resolves a CHILD tag only against prototypes that were finished earlier in
            // the file, so the graph of children it builds has no cycles and this recursion ends.
            foreach (FirmwareComponent childComponent in firmwareComponent.ChildPrototypeList)
            {
                AddChildComponentFiles(fileList, childComponent, sourceFolder, ref totalFileSize);
            }
        }

        /// <summary>
        /// Returns true when the candidate name contains the component's Name as a substring, or
        /// when any descendant prototype's Name is contained in it. For example, a parent "FPGA"
        /// matches the name "FPGA_2" directly, without looking at its children. The search goes
        /// depth-first and stops at the first hit.
        /// </summary>
        public static bool ComponentContainsChildRecursive(FirmwareComponent parentComponent, string childComponentName)
        {
            bool containsOrHasChildWithAName = false;

            if (childComponentName.Contains(parentComponent.Name))
            {
                containsOrHasChildWithAName = true;
            }
            else if (parentComponent.ChildPrototypeList.Count > 0)
            {
                foreach (FirmwareComponent child in parentComponent.ChildPrototypeList)
                {
                    if( ComponentContainsChildRecursive(child, childComponentName) )
                    {
                        containsOrHasChildWithAName = true;
                        break;
                    }
                }
            }

            return containsOrHasChildWithAName;
        }

        /// <summary>
        /// Model entries have the form "subsystem::model". With exactly one entry, the subsystem ID
        /// is ignored: an entry without "::" is returned whole, and otherwise the part after the
        /// first "::" is returned. With several entries, the first one whose subsystem part equals
        /// subSystemID, ignoring case, wins. For example, {"1A2B::X","1A2C::Y"} with "1a2c" gives
        /// "Y". An empty list, or one with no match, returns defaultName.
        /// </summary>
        public static string GetModelFromList(System.Collections.Generic.List<string> modelList, string subSystemID, string defaultName)
        {
            string modelName = defaultName;
            if (modelList.Count == 1)
            {
                string[] parsed = modelList[0].Split(new string[] { "::" }, System.StringSplitOptions.None);
                if (parsed.Length == 1)
                {
                    modelName = modelList[0];
                }
                else
                {
                    modelName = parsed[1];
                }
            }
            else
            {
                foreach (string modelIDPair in modelList)
                {
                    string[] idPairArray = modelIDPair.Split(new string[] { "::" }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (idPairArray[0].ToUpper() == subSystemID.ToUpper())
                    {
                        modelName = idPairArray[1];
                        break;
                    }
                }
            }

            return modelName;
        }

        /// <summary>
        /// Always reports the file's length, and FileInfo.Length throws if the file is missing.
        /// When needHash is true, it returns the lowercase hex MD5 or SHA-256 of the file, taken
        /// from the cache for this exact path when present and computed and cached otherwise. If
        /// opening or hashing fails, it returns "BAD" and caches nothing, so a later call tries
        /// again.
        /// </summary>
        public static void GetFileInfo(string filePath, bool useSha256, out long fileSize, out string fileHash, bool needHash = true)
        {
            fileSize = 0;
            fileHash = string.Empty;
            bool alreadyCalculated = false;


            System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
            fileSize = fileInfo.Length;
            if (needHash)
            {
                bool useCacheList = true;
                if (useCacheList)
                {
                    if (useSha256)
                    {
                        // The upgradeable read mode stays held through both the lookup and the
                        // computation. Threads asking for the same algorithm therefore hash one
                        // file at a time, and two of them cannot both miss and add duplicate
                        // entries for a path.
                        fileSha256ListLocker.EnterUpgradeableReadLock();
                        foreach (NameValuePair nvp in fileSha256List)
                        {
                            if (nvp.Name == filePath)
                            {
                                fileHash = nvp.Value;
                                alreadyCalculated = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        fileMd5ListLocker.EnterUpgradeableReadLock();
                        foreach (NameValuePair nvp in fileMd5List)
                        {
                            if (nvp.Name == filePath)
                            {
                                fileHash = nvp.Value;
                                alreadyCalculated = true;
                                break;
                            }
                        }
                    }
                }

                if (!alreadyCalculated)
                {
                    try
                    {
                        System.IO.FileStream file = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                        if (useSha256)
                        {
                            byte[] sha256 = System.Security.Cryptography.SHA256.Create().ComputeHash(file);
                            foreach (byte b in sha256)
                            {
                                // Each byte becomes two lowercase hex digits, for example 0x0A
                                // becomes "0a". An MD5 result is therefore 32 characters long and
                                // a SHA-256 result 64, which is the form ValidateComponents
                                // compares against.
                                fileHash += b.ToString("x2");
                            }
                        }
                        else
                        {
                            byte[] md5 = System.Security.Cryptography.MD5.Create().ComputeHash(file);
                            foreach (byte b in md5)
                            {
                                fileHash += b.ToString("x2");
                            }                            
                        }
                        file.Close();

                        if (useCacheList)
                        {
                            if (useSha256)
                            {
                                // Entering write mode while holding upgradeable read mode on the
                                // same lock is the upgrade pattern ReaderWriterLockSlim supports,
                                // so this call does not deadlock.
                                fileSha256ListLocker.EnterWriteLock();
                                fileSha256List.Add(new NameValuePair(filePath, fileHash));
                                fileSha256ListLocker.ExitWriteLock();
                            }
                            else
                            {
                                fileMd5ListLocker.EnterWriteLock();
                                fileMd5List.Add(new NameValuePair(filePath, fileHash));
                                fileMd5ListLocker.ExitWriteLock();
                            }
                        }
                    }
                    catch
                    {
                        // "BAD" can never equal a hex digest, so ValidateComponents treats the
                        // file as a hash mismatch.
                        fileHash = "BAD";
                    }
                }
                if (useCacheList)
                {
                    if (useSha256)
                    {
                        fileSha256ListLocker.ExitUpgradeableReadLock();
                    }
                    else
                    {
                        fileMd5ListLocker.ExitUpgradeableReadLock();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only if the package has at least one component and every support file and
        /// hashed component file checks out. An empty FirmwareComponentList makes the result false
        /// from the start, and the support-file loop then stops after its first file. Support files
        /// are checked first, in order, and the method stops at the first failure. Each failure is
        /// reported through updateDelegate with -1 and a message. Files that pass go into the
        /// static caches, so later calls for any package skip them.
        /// </summary>
        public bool ValidateComponents(string sourceFolder, UpdatePackageContents updatePackage, UpdateDelegate updateDelegate)
        {
            bool componentsValidated = updatePackage.FirmwareComponentList.Count > 0;

            foreach (SupportFile supportFile in updatePackage.SupportFileList)
            {
                bool alreadyValidated = false;
                // The upgradeable read mode is held across the existence, size and hash checks, so
                // support-file validation runs on one thread at a time. The write mode for the
                // cache append is entered from inside it.
                validatedSupportFileCacheListLocker.EnterUpgradeableReadLock();
                try
                {
                    foreach (SupportFile validatedFile in validatedSupportFileCacheList)
                    {
                        if (validatedFile.Name == supportFile.Name)
                        {
                            alreadyValidated = true;
                            break;
                        }
                    }

                    if (!alreadyValidated)
                    {
                        // The path is joined by plain concatenation, so sourceFolder must end with
                        // a directory separator. For example, "/tmp/pkg/" plus "a.bin" works,
                        // while "/tmp/pkg" would look for "/tmp/pkga.bin".
                        if (System.IO.File.Exists(sourceFolder + supportFile.Name))
                        {
                            // Opening with FileAccess.Read and no explicit share mode uses
                            // FileShare.Read. GetFileInfo's own read stream on the same file can
                            // therefore still open it, while writers are kept out.
                            supportFile.FileLock = new System.IO.FileStream(sourceFolder + supportFile.Name, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                            long fileSize = 0;
                            string fileHash = string.Empty;
                            // SHA-256 takes priority whenever it is declared. The MD5 path is used
                            // only when SHA256 is blank.
                            bool useSha256 = !string.IsNullOrWhiteSpace(supportFile.SHA256);
                            GetFileInfo(sourceFolder + supportFile.Name, useSha256, out fileSize, out fileHash, true);
                            if (supportFile.Size == fileSize)
                            {
                                bool hashMatch = false;
                                if (useSha256)
                                {
                                    // Both sides are lowercased, so a declared hash in uppercase
                                    // hex still matches GetFileInfo's lowercase output.
                                    hashMatch = supportFile.SHA256.ToLower() == fileHash.ToLower();
                                }
                                else
                                {
                                    hashMatch = supportFile.MD5.ToLower() == fileHash.ToLower();
                                }

                                if (hashMatch || supportFile.Name == "log4net.dll")     // There was a buggy ARM sv2 blop with sv2 with an old log4net.dll that was synced first, so ignore avoid that since it will still sync the component file lists anyway which it needs
                                {
                                    validatedSupportFileCacheListLocker.EnterWriteLock();
                                    validatedSupportFileCacheList.Add(supportFile);
                                    validatedSupportFileCacheListLocker.ExitWriteLock();
                                }
                                else
                                {
                                    // Description / GUI output should already be catalogued from earlier
                                    if (null != updateDelegate)
                                    {
                                        updateDelegate(-1, (useSha256 ? "SHA256" : "MD5") + " sum does not match for file: " + supportFile.Name + " Hash=" + fileHash);
                                        System.Console.WriteLine(" sum does not match for file: " + supportFile.Name + " Hash=" + fileHash);
                                    }
                                    componentsValidated = false;
                                }
                            }
                            else
                            {
                                // Description / GUI output should already be catalogued from earlier
                                if (null != updateDelegate)
                                {
                                    updateDelegate(-1, "Size does not match for file: " + supportFile.Name + " size=" + fileSize.ToString());
                                    System.Console.WriteLine("Size does not match for file: " + supportFile.Name + " size=" + fileSize.ToString());
                                }
                                componentsValidated = false;
                            }
                        }
                        else
                        {
                            // Description / GUI output should already be catalogued from earlier
                            if (null != updateDelegate)
                            {
                                updateDelegate(-1, "Cannot find file: " + supportFile.Name);
                                System.Console.WriteLine("Cannot find file " + supportFile.Name);
                            }
                            componentsValidated = false;
                        }
                    }
                }
                finally
                {
                    validatedSupportFileCacheListLocker.ExitUpgradeableReadLock();
                }

                // Stops at the first support file that fails. The component loop below is then
                // skipped as well, because it only runs when everything has passed so far.
                if (!componentsValidated)
                {
                    break;
                }
            }

            if (componentsValidated)
            {
                foreach (FirmwareComponent firmwareComponent in updatePackage.FirmwareComponentList)
                {
                    // Reads a component that acts as a flag, checking only that its version list
                    // holds the exact string "true".
                    if (firmwareComponent.Name == "IPV6UPNPSUPPORT" && firmwareComponent.VersionList.Contains("true"))
                    {
                        allowIPv6 = true;
                    }

                    // Components with no file name, or whose name holds a "%" token or a space,
                    // are not checked here, so a wildcard name such as "x_%index%.bin" passes
                    // without any file.
                    if (!string.IsNullOrWhiteSpace(firmwareComponent.UpdateFileName)
                     // This component should be downloaded on remote devices via tftp, no MD5 or file so it won't be in the validatedComponentCacheList
                     && !firmwareComponent.UpdateFileName.Contains("%") && !firmwareComponent.UpdateFileName.Contains(" "))
                    
                    {
                        bool foundComponentInValidatedList = false;
                        validatedComponentCacheListLocker.EnterUpgradeableReadLock();
                        try
                        {
                            foreach (FirmwareComponent fwc in validatedComponentCacheList)
                            {
                                if (fwc.UpdateFileName == firmwareComponent.UpdateFileName)
                                {
                                    foundComponentInValidatedList = true;
                                    break;
                                }
                            }

                            if (!foundComponentInValidatedList)
                            {
                                if (System.IO.File.Exists(sourceFolder + firmwareComponent.UpdateFileName))
                                {
                                    // A component file that exists but declares neither MD5 nor
                                    // SHA256 passes without a size check. It is also not cached,
                                    // so it is looked up again on every call.
                                    if (!string.IsNullOrWhiteSpace(firmwareComponent.UpdateFileMD5) || !string.IsNullOrWhiteSpace(firmwareComponent.UpdateFileSha256))
                                    {
                                        firmwareComponent.FileLock = new System.IO.FileStream(sourceFolder + firmwareComponent.UpdateFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                                        long fileSize = 0;
                                        string fileHash = string.Empty;
                                        bool useSha256 = !string.IsNullOrWhiteSpace(firmwareComponent.UpdateFileSha256);
                                        GetFileInfo(sourceFolder + firmwareComponent.UpdateFileName, useSha256, out fileSize, out fileHash, true);
                                        // The size is checked before the hash. A wrong size is
                                        // reported as a size mismatch even when the hash would
                                        // also differ.
                                        if (firmwareComponent.Size == fileSize)
                                        {
                                            bool hashMatch = false;
                                            if (useSha256)
                                            {
                                                hashMatch = firmwareComponent.UpdateFileSha256.ToLower() == fileHash.ToLower();
                                            }
                                            else
                                            {
                                                hashMatch = firmwareComponent.UpdateFileMD5.ToLower() == fileHash.ToLower();
                                            }
                                            if (hashMatch)
                                            {
                                                validatedComponentCacheListLocker.EnterWriteLock();
                                                validatedComponentCacheList.Add(firmwareComponent);
                                                validatedComponentCacheListLocker.ExitWriteLock();
                                            }
                                            else
                                            {
                                                // Description / GUI output should already be catalogued from earlier
                                                if (null != updateDelegate)
                                                {
                                                    updateDelegate(-1, (useSha256 ? "SHA256" : "MD5") + " sum does not match for file: " + firmwareComponent.UpdateFileName + " Hash=" + fileHash);
                                                    System.Console.WriteLine(" sum does not match for file: " + firmwareComponent.UpdateFileName + " Hash=" + fileHash);
                                                }
                                                componentsValidated = false;
                                            }
                                        }
                                        else
                                        {
                                            // Description / GUI output should already be catalogued from earlier
                                            if (null != updateDelegate)
                                            {
                                                updateDelegate(-1, "Size does not match for file: " + firmwareComponent.UpdateFileName + " size=" + fileSize.ToString());
                                                System.Console.WriteLine("Size does not match for file: " + firmwareComponent.UpdateFileName + " size=" + fileSize.ToString());
                                            }
                                            componentsValidated = false;
                                        }
                                    }
                                }
                                else
                                {
                                    // Description / GUI output should already be catalogued from earlier
                                    if (null != updateDelegate)
                                    {
                                        updateDelegate(-1, "Cannot find file: " + firmwareComponent.UpdateFileName);
                                        System.Console.WriteLine("Cannot find file: " + firmwareComponent.UpdateFileName);
                                    }
                                    componentsValidated = false;
                                }
                            }
                        }
                        finally
                        {
                            validatedComponentCacheListLocker.ExitUpgradeableReadLock();
                        }
                        // Returns at the first component that fails, after the finally block has
                        // released the lock.
                        if (!componentsValidated)
                        {
                            return componentsValidated;
                        }
                    }
                }
            }
            
            return componentsValidated;
        }

        /// <summary>
        /// Parses one contents XML file into an UpdatePackageContents, or returns null when the
        /// root element has no children. Top-level elements are matched by name without regard to
        /// case. Component elements become FirmwareComponent subclasses, and elements that carry a
        /// PROTOTYPE tag are held aside so that later CHILD tags can refer to them. A second pass
        /// checks or creates update files without an MD5, resolves version tokens and derives the
        /// package version. An OEM overlay, the complete component list and a fallback Primary
        /// component follow. Any exception not handled inside is rethrown as XmlParseException.
        /// </summary>
        private UpdatePackageContents ReadFile(string sourceFolder, string sourceFile, ref string pairedDeviceUpnpString)
        {
            UpdatePackageContents contents = null;
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // With no XmlResolver, loading the document fetches no external DTDs or entities.
            doc.XmlResolver = null;
            try
            {
                // An ASCII reader turns any byte above 127 into '?', so non-ASCII text in the file
                // does not survive parsing.
                using (System.IO.StreamReader stReader = new System.IO.StreamReader(sourceFile, System.Text.Encoding.ASCII))
                {
                    doc.Load(stReader);

                    System.Xml.XmlElement element = doc.DocumentElement;

                    // Set when UPNPIDENTIFIER equals one fixed identifier. In that case the OEM
                    // overlay is accepted with just one model and does not need a UPnP identifier,
                    // manufacturer or URL.
                    bool unsignedUpnpIdentifier = false;

                    if (element.HasChildNodes)
                    {
                        contents = new UpdatePackageContents();
                        contents.FileLock = new System.IO.FileStream(sourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                        // Cuts at the last backslash when the path contains one, and otherwise at
                        // the last slash. For example, "C:\pkg\a.xml" and "/pkg/a.xml" both give
                        // "a.xml". A path with neither gives LastIndexOf -1, so Substring(0) keeps
                        // the whole string.
                        contents.FileName = sourceFile.Substring(sourceFile.LastIndexOf(!sourceFile.Contains("\\") ? '/' : '\\') + 1);

                        // Prototypes are kept only for this one file, so a CHILD tag can only
                        // refer to a prototype defined earlier in the same file.
                        System.Collections.Generic.List<FirmwareComponent> childPrototypeList = new System.Collections.Generic.List<FirmwareComponent>();
                        for (int h = 0; h < element.ChildNodes.Count; ++h)
                        {
                            string child = element.ChildNodes[h].Name.ToUpper();
                            if (child == "PRODUCTIDENTIFIER")
                            {
                                contents.ProductIdentifierList.Add(element.ChildNodes[h].InnerText);
                            }
                            else if (child == "EXCLUDEDPRODUCTIDENTIFIER")
                            {
                                contents.ExcludedPcbRevisionList.Add(element.ChildNodes[h].InnerText);
                            }
                            else if (child == "UNBRANDEDPRODUCTIDENTIFIER")
                            {
                                contents.UnbrandedProductIdentifier = element.ChildNodes[h].InnerText;
                            }
                            else if (child == "MAXIMUMHARDWAREVERSION")
                            {
                                contents.MaximumHardwareVersion = System.Convert.ToInt32(element.ChildNodes[h].InnerText);
                            }
                            else if (child == "MINIMUMHARDWAREVERSION")
                            {
                                contents.MinimumHardwareVersion = System.Convert.ToInt32(element.ChildNodes[h].InnerText);
                            }
                            else if (child == "DEVICEPATH")
                            {
                                contents.DevicePath = element.ChildNodes[h].InnerText;
                            }
                            else if (child == "SERVICESTACK")
                            {
                                contents.NewServiceStack = true;
                            }
                            else if (child == "SUPPRESSFINALREBOOT")
                            {
                                contents.SuppressFinalReboot = true;
                            }
                            else if (child == "PASSWORD")
                            {
                                if (element.ChildNodes[h].InnerText.ToLower() == "default")
                                {
                                    contents.PasswordProtected = PasswordSupport.Default;
                                }
                                else if (element.ChildNodes[h].InnerText.ToLower() == "control")
                                {
                                    contents.PasswordProtected = PasswordSupport.Control;
                                }
                                else
                                {
                                    contents.PasswordProtected = PasswordSupport.Full;
                                }
                            }
                            else if (child == "UPNPIDENTIFIER")
                            {
                                contents.OriginalProductInformation.UpnpIdentifier = element.ChildNodes[h].InnerText;
                                // This exact, case-sensitive comparison is what relaxes the OEM
                                // checks further down.
                                unsignedUpnpIdentifier = contents.OriginalProductInformation.UpnpIdentifier == "MaevexUpnpDevice:1";
                            }
                            else if (child == "MANUFACTURER")
                            {
                                contents.OriginalProductInformation.Manufacturer = element.ChildNodes[h].InnerText;
                            }
                            else if (child == "MANUFACTURERURL")
                            {
                                contents.OriginalProductInformation.ManufacturerUrl = element.ChildNodes[h].InnerText;
                            }
                            else if (child == "MODEL")
                            {
                                contents.OriginalProductInformation.ModelList.Add(element.ChildNodes[h].InnerText);
                            }
                            else if (child == "MODELURL")
                            {
                                contents.OriginalProductInformation.ModelUrl = element.ChildNodes[h].InnerText;
                            }
                            else if (child == "ETHERNETPORTPRIORITY")
                            {
                                contents.OriginalProductInformation.EthernetPortPriority = element.ChildNodes[h].InnerText;
                            }
                            else if (child == "EULA")
                            {

                                contents.RequiresEula = true;
                            }
                            else if (child == "SUPPORTFILE")
                            {
                                // Each child tag has its own try block, so a SIZE that cannot be
                                // parsed is logged and leaves Size at 0 instead of aborting the
                                // file. An entry with a zero size will then fail
                                // ValidateComponents' size check against any non-empty file.
                                SupportFile supportFile = new SupportFile();

                                for (int i = 0; i < element.ChildNodes[h].ChildNodes.Count; ++i)
                                {
                                    string tagName = element.ChildNodes[h].ChildNodes[i].Name.ToUpper();
                                    string innerText = element.ChildNodes[h].ChildNodes[i].InnerText;

                                    try
                                    {
                                        if (tagName == "FILE")
                                        {
                                            supportFile.Name = innerText;
                                        }
                                        else if (tagName == "SIZE")
                                        {
                                            supportFile.Size = System.Convert.ToInt64(innerText);
                                        }
                                        else if (tagName == "MD5")
                                        {
                                            supportFile.MD5 = innerText;
                                        }
                                        else if (tagName == "SHA256")
                                        {
                                            supportFile.SHA256 = innerText;
                                        }
                                    }
                                    catch (System.Exception e)
                                    {
                                        Log.Error("ReadContentsFile() threw an exception while reading file " + sourceFile + ": ", e);
                                    }
                                }

                                // Both FILE and MD5 must be present. An entry that declares only
                                // SHA256 is dropped here, even though ValidateComponents could
                                // check it.
                                if (!string.IsNullOrWhiteSpace(supportFile.Name) && !string.IsNullOrWhiteSpace(supportFile.MD5))
                                {
                                    contents.SupportFileList.Add(supportFile);
                                }
                            }
                            else if (child == "BEFOREUPDATE")
                            {
                                for (int i = 0; i < element.ChildNodes[h].ChildNodes.Count; ++i)
                                {
                                    string tagName = element.ChildNodes[h].ChildNodes[i].Name.ToUpper();
                                    string innerText = element.ChildNodes[h].ChildNodes[i].InnerText;

                                    // SERVICE and STOPSERVICE are synonyms inside BEFOREUPDATE. A
                                    // top-level SERVICE element with children is handled
                                    // separately and becomes a ServiceComponent.
                                    if (tagName == "SERVICE" || tagName == "STOPSERVICE")
                                    {
                                        contents.ServicesToStopBeforeUpdate.Add(innerText);
                                    }
                                    else if (tagName == "STARTSERVICE")
                                    {
                                        contents.ServicesToStartBeforeUpdate.Add(innerText);
                                    }
                                    else if (tagName == "RUN")
                                    {
                                        contents.CommandsToRunBeforeUpdate.Add(innerText);
                                    }
                                }
                            }
                            else if (element.ChildNodes[h].HasChildNodes)
                            {
                                FirmwareComponent fwComponent = null;

                                if (child == "FILESYSTEMIMAGE")
                                {
                                    fwComponent = new FileSystemImageComponent();
                                }
                                else if (child == "FILESYSTEM")
                                {
                                    fwComponent = new FileSystemComponent();
                                }
                                else if (child == "RUN")
                                {
                                    fwComponent = new ScriptComponent();
                                }
                                else if (child == "PARTITION")
                                {
                                    fwComponent = new PartitionInformation();
                                }
                                else if (child == "NETWORK")
                                {
                                    fwComponent = new NetworkAddress();
                                    // Generally only a helper row in the update contents file, does not need to be installed
                                    fwComponent.SkipValidation = true;
                                }
                                else if (child == "SERVICE")
                                {
                                    fwComponent = new ServiceComponent();
                                }

                                if (fwComponent != null)
                                {
                                    fwComponent.AppendIndex = true;

                                    for (int i = 0; i < element.ChildNodes[h].ChildNodes.Count; ++i)
                                    {
                                        string tagName = element.ChildNodes[h].ChildNodes[i].Name.ToUpper();
                                        string innerText = element.ChildNodes[h].ChildNodes[i].InnerText;

                                        // A bad number, or a tag cast to the wrong subclass, for
                                        // example VERSIONCOMMAND on a PARTITION, throws here. The
                                        // error is logged and only that tag is skipped; the
                                        // remaining tags are still read.
                                        try
                                        {
                                            switch (tagName)
                                            {
                                                case "PRIMARYCOMPONENT":
                                                    // The demotion below only reaches components already
                                                    // in FirmwareComponentList. It also happens when
                                                    // this component later turns out to be a prototype
                                                    // or a duplicate name that is then discarded.
                                                    fwComponent.ComponentImportance = Importance.Primary;
                                                    // It is possible the primary component was not defined first
                                                    // So earlier primary components are demoted to required
                                                    foreach (FirmwareComponent equalComponent in contents.FirmwareComponentList)
                                                    {
                                                        if (equalComponent.ComponentImportance == Importance.Primary)
                                                        {
                                                            equalComponent.ComponentImportance = Importance.Required;
                                                        }
                                                    }
                                                    break;
                                                case "OPTIONALCOMPONENT":
                                                    fwComponent.ComponentImportance = Importance.Optional;
                                                    break;
                                                case "NAME":
                                                    fwComponent.Name = innerText;
                                                    break;
                                                case "FRIENDLYNAME":
                                                    fwComponent.FriendlyName = innerText;
                                                    break;
                                                case "TARGETDEVICE":
                                                    fwComponent.TargetDeviceIdentifier = innerText;
                                                    break;
                                                case "FILEREQUIRED":
                                                    // Copies Name as it stands when this tag is read, so
                                                    // NAME has to come before FILEREQUIRED in the
                                                    // element. A FILE tag that comes after it replaces
                                                    // the copied name.
                                                    fwComponent.RequiresComponentNameFileToExist = true;
                                                    fwComponent.UpdateFileName = fwComponent.Name;
                                                    break;
                                                case "GROUP":
                                                    fwComponent.Group = innerText;
                                                    break;
                                                case "SIZE":
                                                    fwComponent.Size = System.Convert.ToInt64(innerText);
                                                    break;
                                                case "FILE":
                                                    fwComponent.UpdateFileName = innerText;
                                                    break;
                                                case "MD5":
                                                    // Lowercased when it is stored, to match
                                                    // GetFileInfo's lowercase hex.
                                                    fwComponent.UpdateFileMD5 = innerText.ToLower();
                                                    break;
                                                case "SHA256":
                                                    fwComponent.UpdateFileSha256 = innerText.ToLower();
                                                    break;
                                                case "VERSION":
                                                    fwComponent.VersionList.Add(innerText);
                                                    // The package version is only taken here when
                                                    // PRIMARYCOMPONENT came before VERSION in the same
                                                    // element. Either way, the second pass below sets
                                                    // the version again from the Primary component.
                                                    if (fwComponent.ComponentImportance == Importance.Primary && string.IsNullOrWhiteSpace(contents.Version))
                                                    {
                                                        // Only the primary components version could possibly be desired to put in to the name of the overall package
                                                        contents.Version = innerText;
                                                    }
                                                    break;
                                                case "VERSIONREQUIRESFILE":
                                                    fwComponent.FileRequiredToGetVersion = true;
                                                    break;
                                                case "UPDATECONDITION":
                                                    // Only these two spellings, in any case, change the
                                                    // condition. Anything else silently keeps Equals.
                                                    if (innerText.ToUpper() == "NOTEQUAL")
                                                    {
                                                        fwComponent.RequiresUpdateCondition = UpdateToCondition.DoesNotEqual;
                                                    }
                                                    else if (innerText.ToUpper() == "EQUALORGREATER")
                                                    {
                                                        fwComponent.RequiresUpdateCondition = UpdateToCondition.EqualOrGreaterVersion;
                                                    }
                                                    break;
                                                case "LATER":
                                                    fwComponent.CanBePerformedLater = true;
                                                    break;
                                                case "REQUIRES":
                                                    fwComponent.RequiredAfterList.Add(innerText);
                                                    break;
                                                case "REQUIRESBEFORE":
                                                    fwComponent.RequiredBeforeList.Add(innerText);
                                                    break;
                                                case "VERSIONCOMMAND":
                                                    ((FileSystemComponent)fwComponent).VersionCommand = innerText;
                                                    break;
                                                case "LEGACYVERSIONCOMMAND":
                                                    ((FileSystemComponent)fwComponent).LegacyVersionCommand = innerText;
                                                    break;
                                                case "MOUNTFOLDER":
                                                    ((FileSystemComponent)fwComponent).MountFolder = innerText;
                                                    break;
                                                case "RPMINSTALLEDFILE":
                                                    ((FileSystemComponent)fwComponent).RpmInstalledFile = innerText;
                                                    break;
                                                case "RPMPACKAGENAME":
                                                    ((FileSystemComponent)fwComponent).RpmPackageName = innerText;
                                                    break;
                                                case "RPMEXTRAPARAMETERS":
                                                    ((FileSystemComponent)fwComponent).RpmExtraParameters = innerText;
                                                    break;
                                                case "PRESERVEFILE":
                                                    ((FileSystemComponent)fwComponent).FilesToPreserveList.Add(innerText);
                                                    break;
                                                case "EXTRACTEDSIZE":
                                                    ((FileSystemImageComponent)fwComponent).ExtractedSize = System.Convert.ToInt64(innerText);
                                                    break;
                                                case "SERVICENAME":
                                                    ((ServiceComponent)fwComponent).ServiceNameList.Add(innerText);
                                                    break;
                                                case "PATH":
                                                    fwComponent.Path = innerText;
                                                    break;
                                                case "COMMAND":
                                                    ((ScriptComponent)fwComponent).Command = innerText;
                                                    break;
                                                case "CURRENT":
                                                    fwComponent.MustUpdateWhileCurrentBoot = true;
                                                    break;
                                                case "NOTCURRENT":
                                                    fwComponent.MustUpdateWhileNotCurrentBoot = true;
                                                    break;
                                                case "WEIGHT":
                                                    fwComponent.Weight = System.Convert.ToInt32(innerText);
                                                    break;
                                                case "SKIPVALIDATION":
                                                    fwComponent.SkipValidation = true;
                                                    break;
                                                case "UPDATECAUSESREBOOT":
                                                    fwComponent.UpdateCausesReboot = true;
                                                    break;
                                                case "CONTAINS":
                                                    fwComponent.ContainsList.Add(innerText);
                                                    break;
                                                case "PROTOTYPE":
                                                    fwComponent.PrototypeIndexListCommand = innerText;
                                                    break;
                                                case "CHILD":
                                                    // Should be defined in the contents file BEFORE its use
                                                    foreach (FirmwareComponent protoTypeFirmwareComponent in childPrototypeList)
                                                    {
                                                        if (protoTypeFirmwareComponent.Name == innerText)
                                                        {
                                                            fwComponent.ChildPrototypeList.Add(protoTypeFirmwareComponent);
                                                            break;
                                                        }
                                                    }
                                                    break;
                                                case "CANDETECTCHILDRENWHENOUTDATED":
                                                    fwComponent.CanDetectChildrenWhenOutdated = true;
                                                    break;
                                                case "APPENDPARENTNAME":
                                                    fwComponent.AppendParentName = true;
                                                    break;
                                                case "SIMPLECHILD":
                                                    fwComponent.AppendIndex = false;
                                                    break;
                                                case "REBOOTAFTERUPDATE":
                                                    fwComponent.RebootAfterUpdate = true;
                                                    break;
                                                case "SIGN":
                                                    fwComponent.Sign = true;
                                                    break;
                                                case "DELETEENTRY":
                                                    fwComponent.DeleteEntry.Add(innerText);
                                                    break;
                                            }
                                        }
                                        catch (System.Exception e)
                                        {
                                            Log.Error("ReadContentsFile() threw an exception while reading file " + sourceFile + ": ", e);
                                        }
                                    }

                                    // A weight of 0, whether missing or written as 0, becomes 1 so
                                    // that every component carries some weight.
                                    if (fwComponent.Weight == 0)
                                    {
                                        fwComponent.Weight = 1;
                                    }

                                    if( string.IsNullOrWhiteSpace(fwComponent.FriendlyName) )
                                    {
                                        fwComponent.FriendlyName = fwComponent.Name;
                                    }

                                    // Logged as an error, but parsing continues with a fixed
                                    // default group.
                                    if( string.IsNullOrWhiteSpace(fwComponent.Group) )
                                    {
                                        Log.Error("Component " + fwComponent.FriendlyName + " does not have a group, defaulting to SV2.");
                                        fwComponent.Group = "SV2";
                                    }

                                    if (string.IsNullOrWhiteSpace(fwComponent.PrototypeIndexListCommand))
                                    {
                                        // The first component with a given name wins. A later
                                        // element with the same name is discarded, including its
                                        // tags and files.
                                        bool componentNotFound = true;
                                        foreach (FirmwareComponent component in contents.FirmwareComponentList)
                                        {
                                            if (component.Name == fwComponent.Name)
                                            {
                                                componentNotFound = false;
                                                break;
                                            }
                                        }
                                        if (componentNotFound)
                                        {
                                            contents.FirmwareComponentList.Add(fwComponent);
                                        }
                                    }
                                    else
                                    {
                                        childPrototypeList.Add(fwComponent);
                                    }
                                }
                            }
                        }

                        // An index-based loop because entries may be removed during the pass.
                        // After RemoveAt, the index is stepped back so that the element that moved
                        // into this slot is not skipped.
                        for (int h = 0; h < contents.FirmwareComponentList.Count; ++h)
                        {
                            FirmwareComponent fwComponent = contents.FirmwareComponentList[h];
                            // Covers components that name a file but declare no MD5, including
                            // those that declare only SHA256. Their file is checked here instead
                            // of by hash, and an existing ".ppm" file also has its contents
                            // parsed.
                            if (string.IsNullOrWhiteSpace(fwComponent.UpdateFileMD5) && !string.IsNullOrWhiteSpace(fwComponent.UpdateFileName))
                            {
                               // Names with "%" or a space are template names, so they are neither
                               // checked nor removed.
                               if (!fwComponent.UpdateFileName.Contains("%") && !fwComponent.UpdateFileName.Contains(" "))
                                {
                                    bool validated = false;
                                    // An existing file passes at once unless it is a ".ppm". A
                                    // ".ppm" must parse as a plain-text P3 image, and if the
                                    // ".ppm" is missing, the code tries to create it from an image
                                    // with the same base name.
                                    if (System.IO.File.Exists(System.IO.Path.Combine(sourceFolder, fwComponent.UpdateFileName)))
                                    {
                                        // Very basic but sufficient validation
                                        if (fwComponent.UpdateFileName.EndsWith(".ppm"))
                                        {
                                            try
                                            {
                                                using (System.IO.FileStream bitmapFile = new System.IO.FileStream(System.IO.Path.Combine(sourceFolder, fwComponent.UpdateFileName), System.IO.FileMode.Open, System.IO.FileAccess.Read))
                                                using (System.IO.StreamReader bitmapReader = new System.IO.StreamReader(bitmapFile))
                                                {
                                                    string line = bitmapReader.ReadLine();
                                                    // Expects the header lines in this order: "P3", one
                                                    // line that is skipped as a comment, "width height"
                                                    // separated by a single space, and a maximum value
                                                    // from 0 to 255. After that, every token must be an
                                                    // integer from 0 to 255, and there must be exactly
                                                    // width × height × 3 of them. For example, a 2×1
                                                    // image needs 6 values. Any other layout, such as
                                                    // width and height on separate lines, fails.
                                                    if (line == "P3")
                                                    {
                                                        // Assume comment, skip
                                                        bitmapReader.ReadLine();
                                                        // size
                                                        string[] tokens = bitmapReader.ReadLine().Split(' ');
                                                        if (tokens.Length == 2)
                                                        {
                                                            int width = 0;
                                                            int height = 0;
                                                            int.TryParse(tokens[0], out width);
                                                            int.TryParse(tokens[1], out height);
                                                            if (width > 0 && height > 0)
                                                            {
                                                                string depth = bitmapReader.ReadLine();
                                                                int maxdepth = 0;
                                                                if (int.TryParse(depth, out maxdepth) && maxdepth >= 0 && maxdepth < 256)
                                                                {
                                                                    int colorValueCount = 0;
                                                                    validated = true;
                                                                    while (!bitmapReader.EndOfStream)     // very dirty validation
                                                                    {
                                                                        line = bitmapReader.ReadLine();
                                                                        string[] lineColors = line.Split(' ');
                                                                        foreach (string colorComponent in lineColors)
                                                                        {
                                                                            if (!string.IsNullOrWhiteSpace(colorComponent))
                                                                            {
                                                                                if (int.TryParse(colorComponent, out maxdepth))
                                                                                {
                                                                                    if (maxdepth >= 0 && maxdepth < 256)
                                                                                    {
                                                                                        colorValueCount++;
                                                                                        continue;
                                                                                    }
                                                                                }
                                                                                validated = false;
                                                                                break;
                                                                            }
                                                                        }
                                                                        if (!validated)
                                                                        {
                                                                            break;
                                                                        }
                                                                    }
                                                                    if (validated)
                                                                    {
                                                                        // The count check catches truncated or padded pixel
                                                                        // data. For example, 5 values for a 2×1 image fail.
                                                                        validated = colorValueCount == (width * height * 3);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                                validated = false;
                                            }
                                        }
                                        else
                                        {
                                            validated = true;
                                        }
                                    }
                                    else if (fwComponent.UpdateFileName.EndsWith(".ppm"))
                                    {
                                        // find file that corresponds
                                        string find = fwComponent.UpdateFileName.Substring(0, fwComponent.UpdateFileName.Length - 3) + "*";
                                        string[] files = System.IO.Directory.GetFiles(sourceFolder, find);
                                        if (files.Length > 0)
                                        {
                                            // File.CreateText creates the ".ppm" file, replacing
                                            // any existing file of that name, before the source
                                            // image is known to be readable. The finally block
                                            // below deletes it again if the conversion does not
                                            // complete.
                                            using (System.IO.StreamWriter sw = System.IO.File.CreateText(System.IO.Path.Combine(sourceFolder, fwComponent.UpdateFileName)))
                                            {
                                                try
                                                {
                                                    using (System.Drawing.Bitmap picture = new System.Drawing.Bitmap(files[0], true))
                                                    {
                                                        sw.WriteLine("P3");
                                                        // The comment line fills the slot that the P3 check
                                                        // above skips, so a generated file passes the same
                                                        // layout on a later run.
                                                        sw.WriteLine("#Created by FirmwareUpdater");
                                                        sw.WriteLine(picture.Width + " " + picture.Height);
                                                        sw.WriteLine("255");
                                                        string outline = string.Empty;
                                                        for (int y = 0; y < picture.Height; y++)
                                                        {
                                                            for (int x = 0; x < picture.Width; x++)
                                                            {
                                                                System.Drawing.Color pixel = picture.GetPixel(x, y);
                                                                byte red = pixel.R;
                                                                byte green = pixel.G;
                                                                byte blue = pixel.B;
                                                                // Snaps channel values just above zero. Red 4–9
                                                                // becomes 3 and red 10–15 becomes 16; green 2–8
                                                                // becomes 1 and green 9–15 becomes 16; blue 1–7
                                                                // becomes 0 and blue 8–15 becomes 16. Values outside
                                                                // those ranges are unchanged. For example, the pixel
                                                                // (7, 12, 5) is written as (3, 16, 0).
                                                                if (red > 3 && red < 16)
                                                                {
                                                                    if (red < 10)
                                                                    {
                                                                        red = 3;
                                                                    }
                                                                    else
                                                                    {
                                                                        red = 16;
                                                                    }
                                                                }
                                                                if (green > 1 && green < 16)
                                                                {
                                                                    if (green < 9)
                                                                    {
                                                                        green = 1;
                                                                    }
                                                                    else
                                                                    {
                                                                        green = 16;
                                                                    }
                                                                }
                                                                if (blue > 0 && blue < 16)
                                                                {
                                                                    if (blue < 8)
                                                                    {
                                                                        blue = 0;
                                                                    }
                                                                    else
                                                                    {
                                                                        blue = 16;
                                                                    }
                                                                }
                                                                outline += red + " " + green + " " + blue + " ";
                                                                // A line is flushed once it passes 58 characters.
                                                                // Since one triple adds at most 12 characters ("255
                                                                // 255 255 "), no written line is longer than 70.
                                                                if (outline.Length > 58)
                                                                {
                                                                    sw.WriteLine(outline);
                                                                    outline = string.Empty;
                                                                }
                                                            }
                                                        }
                                                        if (!string.IsNullOrWhiteSpace(outline))
                                                        {
                                                            sw.WriteLine(outline);
                                                        }
                                                        validated = true;
                                                    }//End bitmap
                                                }
                                                catch
                                                {
                                                   // failed, validated is false already
                                                }
                                                finally
                                                {
                                                    sw.Close();
                                                    // Deleting on failure keeps a partial ".ppm" from
                                                    // being picked up as an existing file by the next
                                                    // parse.
                                                    if (!validated)
                                                    {
                                                        System.IO.File.Delete(System.IO.Path.Combine(sourceFolder, fwComponent.UpdateFileName));
                                                    }
                                                } // End writer
                                            }
                                        }

                                    }
                                    if (validated)
                                    {
                                        long tempSize = 0;
                                        // A file is hashed only when its first version is the
                                        // %filemd5% token, and the size is always measured. This
                                        // block reads VersionList[0], so a component with no
                                        // VERSION tag throws here, and the exception surfaces as
                                        // XmlParseException for the whole file.
                                        bool isMd5File = fwComponent.VersionList[0].ToLower() == "%filemd5%";
                                        string tempHash = null;
                                        GetFileInfo(System.IO.Path.Combine(sourceFolder, fwComponent.UpdateFileName), false, out tempSize, out tempHash, isMd5File);
                                        // Replaces any SIZE the file declared with the real length
                                        // on disk.
                                        fwComponent.Size = tempSize;
                                        if (fwComponent.Name.Contains("EDID") && fwComponent.Name != "EDID_MICROCONTROLLER" && fwComponent.Name != "EDID" && !string.IsNullOrWhiteSpace(((ScriptComponent)fwComponent).Command))
                                        {
                                            // Takes the file name that follows the first %source%
                                            // token in the command, up to the next space. For
                                            // example, "load %source%e.bin -v" splits into "load "
                                            // and "e.bin -v", which yields "e.bin". The value
                                            // Edid.GetEdidMd5Sum returns for that file in
                                            // sourceFolder becomes the first version.
                                            string source = ((ScriptComponent)fwComponent).Command.Split(new string[] { "%source%" }, System.StringSplitOptions.RemoveEmptyEntries)[1].Split(' ')[0];
                                            fwComponent.VersionList[0] = Edid.GetEdidMd5Sum(System.IO.Path.Combine(sourceFolder, source));
                                        }
                                        else if (isMd5File)
                                        {
                                            fwComponent.VersionList[0] = tempHash.ToLower();
                                        }
                                        else if (fwComponent.VersionList[0].ToLower() == "%fileidentity%")
                                        {
                                            // Takes the text after the last '=' on the first line
                                            // that contains "subject=/CN=". For example,
                                            // "subject=/CN=unit-a" gives "unit-a". If no line
                                            // matches, the token stays as the version.
                                            foreach (string line in System.IO.File.ReadAllLines(sourceFolder + fwComponent.UpdateFileName))
                                            {
                                                if (line.Contains("subject=/CN="))
                                                {
                                                    string newVersion = line.Split('=')[line.Split('=').Length - 1];
                                                    fwComponent.VersionList[0] = newVersion;
                                                    break;
                                                }
                                            }
                                        }
                                        if (fwComponent is FileSystemComponent)
                                        {
                                            FileSystemComponent fsc = (FileSystemComponent)fwComponent;
                                            if (!string.IsNullOrWhiteSpace(fsc.VersionCommand))
                                            {
                                                // Finds the largest power of two, no bigger than
                                                // 1024, that divides the file size exactly. For
                                                // example, 6144 bytes gives 6 blocks of 1024, and
                                                // 3000 bytes walks 1024, 512 and so on down to 8,
                                                // giving 375 blocks of 8. The loop always ends,
                                                // because 1 divides every size, and a size of 0
                                                // keeps 1024 with 0 blocks.
                                                int blockSize = 1024;
                                                while (tempSize % blockSize != 0)
                                                {
                                                    blockSize /= 2;
                                                }
                                                fsc.VersionCommand = fsc.VersionCommand.Replace("%filesize%", (tempSize / blockSize).ToString()).Replace("%blocksize%", blockSize.ToString());
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A missing file that could not be created, or a ".ppm"
                                        // that failed the check, removes the component from the
                                        // package.
                                        contents.FirmwareComponentList.RemoveAt(h);
                                        --h;
                                    }
                                }
                            }
                            else if (fwComponent.VersionList.Count > 0 && fwComponent.VersionList[0].ToLower() == "%filecontents%")
                            {
                                // Reads the first line of the file named by the component's Name
                                // in sourceFolder. A missing or empty file sets the version to an
                                // empty string rather than leaving the token in place.
                                if (System.IO.File.Exists(sourceFolder + fwComponent.Name))
                                {
                                    string[] lines = System.IO.File.ReadAllLines(sourceFolder + fwComponent.Name);
                                    if (lines.Length > 0)
                                    {
                                        fwComponent.VersionList[0] = lines[0];
                                    }
                                    else
                                    {
                                        fwComponent.VersionList[0] = string.Empty;
                                    }
                                }
                                else
                                {
                                    fwComponent.VersionList[0] = string.Empty;
                                }
                            }

                            if (fwComponent.ComponentImportance == Importance.Primary)
                            {
                                // Recomputed on every Primary component, so the last one in the
                                // list sets the package version.
                                contents.Version = fwComponent.VersionList[0];
                            }
                        }

                        // With no Primary component, the first component's first version becomes
                        // the package version. This happens before the fallback promotion at the
                        // end, so promoting the last component does not change the version.
                        if (string.IsNullOrWhiteSpace(contents.Version) && contents.FirmwareComponentList.Count > 0 && contents.FirmwareComponentList[0].VersionList.Count > 0)
                        {
                            contents.Version = contents.FirmwareComponentList[0].VersionList[0];
                        }

                        foreach (FirmwareComponent fwComponent in contents.FirmwareComponentList)
                        {
                            // Only the first OEM_VERSION_SUFFIX component counts. Its
                            // %filecontents% token is resolved again here in case the pass above
                            // did not reach it. The resolved text is appended directly, with no
                            // separator.
                            if (fwComponent.Name == "OEM_VERSION_SUFFIX" && !string.IsNullOrWhiteSpace(fwComponent.VersionList[0]))
                            {
                                if (fwComponent.VersionList[0].ToLower() == "%filecontents%")
                                {
                                    if (System.IO.File.Exists(sourceFolder + fwComponent.Name))
                                    {
                                        string[] lines = System.IO.File.ReadAllLines(sourceFolder + fwComponent.Name);
                                        if (lines.Length > 0)
                                        {
                                            fwComponent.VersionList[0] = lines[0];
                                        }
                                        else
                                        {
                                            fwComponent.VersionList[0] = string.Empty;
                                        }
                                    }
                                    else
                                    {
                                        fwComponent.VersionList[0] = string.Empty;
                                    }
                                }
                                contents.Version += fwComponent.VersionList[0];
                                break;
                            }
                        }

                        if (string.IsNullOrWhiteSpace(contents.OriginalProductInformation.UpnpIdentifier) )
                        {
                            // Valid identifier, should not be using this one but still need something
                            contents.OriginalProductInformation.UpnpIdentifier = "mono-upnp-sv2";
                        }

                        // An OEM overlay is only considered for packages that list a product
                        // identifier. It is read from sourceFile plus ".oem", the full path passed
                        // in, which may differ from the current-directory name
                        // GetRequiredFilesList tests.
                        if (contents.ProductIdentifierList.Count > 0)
                        {
                            string oemFile = null;

                            if (System.IO.File.Exists(sourceFile + ".oem"))
                            {
                                oemFile = sourceFile + ".oem";
                            }
                            if (oemFile != null)
                            {
                                bool oemIsValid = true;

                                string oemUpnp = null;
                                string oemManufacturer = null;
                                string oemManufacturerUrl = null;
                                System.Collections.Generic.List<string> oemModelList = new System.Collections.Generic.List<string>();
                                string oemModelUrl = null;
                                string oemRecordingSupported = null;
                                string oemTelnetSupported = null;
                                string oemDefaultIPv = null;
                                string oemControlSystem1 = null;
                                string oemControlSystem2 = null;
                                string oemOSDForeground = null;
                                string oemOSDBackground = null;
                                string oemFtp = null;
                                string oemNtpServer = null;
                                string oemTransmitter = null;
                                string oemReceiver = null;
                                string oemConfigUrl = null;
                                string oemNumber = null;

                                try
                                {
                                    System.Xml.XmlDocument oemDoc = new System.Xml.XmlDocument();
                                    oemDoc.XmlResolver = null;
                                    oemDoc.Load(oemFile);
                                    System.Xml.XmlElement oemElement = oemDoc.DocumentElement;
                                    if (oemElement.HasChildNodes)
                                    {
                                        for (int h = 0; h < oemElement.ChildNodes.Count; ++h)
                                        {
                                            string child = oemElement.ChildNodes[h].Name.ToUpper();
                                            switch (child)
                                            {
                                                case "UPNPIDENTIFIER":
                                                    // The OEM identifier is lowercased here. The tx/rx
                                                    // checks below therefore compare it in lowercase,
                                                    // while the suffix taken from the contents-file
                                                    // identifier keeps its case.
                                                    oemUpnp = oemElement.ChildNodes[h].InnerText.ToLower();
                                                    break;
                                                case "MANUFACTURER":
                                                    oemManufacturer = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "MANUFACTURERURL":
                                                    oemManufacturerUrl = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "MODEL":
                                                    oemModelList.Add(oemElement.ChildNodes[h].InnerText);
                                                    break;
                                                case "MODELNUMBER":
                                                    oemNumber = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "MODELURL":
                                                    oemModelUrl = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "RECORDINGSUPPORTED":
                                                    oemRecordingSupported = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "TELNETSUPPORTED":
                                                    oemTelnetSupported = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "DEFAULTIPV":
                                                    oemDefaultIPv = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "CONTROLSYSTEM1":
                                                    oemControlSystem1 = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "CONTROLSYSTEM2":
                                                    oemControlSystem2 = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "OSDFOREGROUNDCOLOR":
                                                    oemOSDForeground = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "OSDBACKGROUNDCOLOR":
                                                    oemOSDBackground = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "FTPSUPPORTED":
                                                    oemFtp = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "NTPSERVER":
                                                    oemNtpServer = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "TRANSMITTERNAME":
                                                    oemTransmitter = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "RECEIVERNAME":
                                                    oemReceiver = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                                case "UICONFIG":
                                                    oemConfigUrl = oemElement.ChildNodes[h].InnerText;
                                                    break;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    oemIsValid = false;
                                }

                                // In the relaxed case the overlay needs exactly one model and
                                // nothing else. Otherwise it needs a UPnP identifier, a
                                // manufacturer, a manufacturer URL and at least one model. In both
                                // cases every model string must also be non-blank.
                                if (unsignedUpnpIdentifier)
                                {
                                    oemIsValid = oemModelList.Count == 1;
                                }
                                else
                                {
                                    oemIsValid = !string.IsNullOrWhiteSpace(oemUpnp) && !string.IsNullOrWhiteSpace(oemManufacturer) && !string.IsNullOrWhiteSpace(oemManufacturerUrl) && oemModelList.Count > 0;
                                }

                                if (oemIsValid)
                                {
                                    foreach (string modelString in oemModelList)
                                    {
                                        if (string.IsNullOrWhiteSpace(modelString))
                                        {
                                            oemIsValid = false;
                                            break;
                                        }
                                    }
                                }

                                if (oemIsValid)
                                {
                                    // For transmitter/receiver packages, the OEM identifier must
                                    // end with the same "-tx" or "-rx" suffix as the contents-file
                                    // identifier. Its stem must also equal the stem recorded by
                                    // the first OEM file accepted in this ReadContentsFile call.
                                    // For example, once "abc-tx" has recorded "abc", a later
                                    // "abc-rx" is accepted and "xyz-rx" is rejected.
                                    string match = contents.OriginalProductInformation.UpnpIdentifier.Substring(contents.OriginalProductInformation.UpnpIdentifier.Length - 3);
                                    if (match == "-tx" || match == "-rx")
                                    {
                                        if (oemUpnp.EndsWith(match))
                                        {
                                            if (string.IsNullOrWhiteSpace(pairedDeviceUpnpString))
                                            {
                                                pairedDeviceUpnpString = oemUpnp.Substring(0, oemUpnp.Length - 3);
                                            }
                                            else
                                            {
                                                if (pairedDeviceUpnpString != oemUpnp.Substring(0, oemUpnp.Length - 3))
                                                {
                                                    oemIsValid = false;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            oemIsValid = false;
                                        }
                                    }
                                }
                                
                                if (oemIsValid)
                                {
                                    // All fields are replaced together, so the branding properties
                                    // never mix OEM and contents-file values taken from partial
                                    // OEM data.
                                    contents.OemProductInformation.UpnpIdentifier = oemUpnp;
                                    contents.OemProductInformation.Manufacturer = oemManufacturer;
                                    contents.OemProductInformation.ManufacturerUrl = oemManufacturerUrl;
                                    contents.OemProductInformation.ModelList = oemModelList;
                                    contents.OemProductInformation.ModelUrl = oemModelUrl;
                                    contents.OemProductInformation.RecordingSupported = oemRecordingSupported;
                                    contents.OemProductInformation.TelnetSupported = oemTelnetSupported;
                                    contents.OemProductInformation.DefaultIPv = oemDefaultIPv;
                                    contents.OemProductInformation.ControlSystem1 = oemControlSystem1;
                                    contents.OemProductInformation.ControlSystem2 = oemControlSystem2;
                                    contents.OemProductInformation.OSDForegroundColor = oemOSDForeground;
                                    contents.OemProductInformation.OSDBackgroundColor = oemOSDBackground;
                                    contents.OemProductInformation.FtpSupported = oemFtp;
                                    contents.OemProductInformation.NtpServer = oemNtpServer;
                                    contents.OemProductInformation.TransmitterName = oemTransmitter;
                                    contents.OemProductInformation.ReceiverName = oemReceiver;
                                    contents.OemProductInformation.ConfigureUI = oemConfigUrl;
                                    contents.OemProductInformation.ModelNumber = oemNumber;
                                }
                            }
                        }
                        // The snapshot is taken before any caller can trim FirmwareComponentList.
                        // GetRequiredFilesList uses it when it is asked for every component's
                        // files.
                        contents.CompleteFirmwareComponentList = new System.Collections.Generic.List<FirmwareComponent>();
                        bool primaryChecked = false;
                        foreach (FirmwareComponent component in contents.FirmwareComponentList)
                        {
                            if (component.ComponentImportance == Importance.Primary)
                            {
                                primaryChecked = true;
                            }
                            contents.CompleteFirmwareComponentList.Add(component);
                        }

                        // Runs after the snapshot, but both lists hold the same objects, so the
                        // promotion shows in CompleteFirmwareComponentList too.
                        if (!primaryChecked && contents.FirmwareComponentList.Count > 0)
                        {
                            contents.FirmwareComponentList[contents.FirmwareComponentList.Count - 1].ComponentImportance = Importance.Primary;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any error not handled earlier, such as malformed XML, a bad hardware version
                // number or a missing version entry, fails the whole file. The inner exception is
                // kept.
                throw new XmlParseException("Failed to parse the XML file", sourceFile, e);
            }

            return contents;
        }

        /// <summary>
        /// Lists, by bare file name, the contents files in the current directory that have no
        /// matching ".xml.oem" file. The check applies only when at least one ".oem" file exists;
        /// with none, the result is empty. For example, a.xml, b.xml and a.xml.oem give ["b.xml"].
        /// </summary>
        public static System.Collections.Generic.List<string> CheckOEMFile()
        {
            string[] contentsFileList = System.IO.Directory.GetFiles(System.IO.Directory.GetCurrentDirectory(), "*.xml");
            string[] oemFileList = System.IO.Directory.GetFiles(System.IO.Directory.GetCurrentDirectory(), "*.xml.oem");
            System.Collections.Generic.List<string> files = new System.Collections.Generic.List<string>();
            if (oemFileList.Length > 0)
            {
                foreach (string reportedFile in contentsFileList)
                {
                    bool match = false;
                    foreach (string oemFile in oemFileList)
                    {
                        // Path.GetFileNameWithoutExtension("a.xml.oem") is "a.xml", so it compares
                        // directly with the contents file's name. Four fixed file names always
                        // count as matched, even without an ".oem" file.
                        if (string.Equals(System.IO.Path.GetFileName(reportedFile), System.IO.Path.GetFileNameWithoutExtension(oemFile)) || System.IO.Path.GetFileName(reportedFile) == "n3208B-TX-Rev2.xml" 
																																			|| System.IO.Path.GetFileName(reportedFile) == "n3408A-RX-Rev0.xml"
																																			|| System.IO.Path.GetFileName(reportedFile) == "n3408A-TX-Rev0.xml"
																																			|| System.IO.Path.GetFileName(reportedFile) == "n3408B-TX-Rev2.xml")
                        {
                            match = true;
                        }
                    }
                    if (!match)
                    {
                        files.Add(System.IO.Path.GetFileName(reportedFile));
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// Parses every ".xml" file in sourceFolder that has a sibling ".sig" file and returns the
        /// packages that are not empty. No XML at all throws FileNotFoundException, and any single
        /// file that fails to parse throws XmlParseException and aborts the whole call.
        /// pairedDeviceUpnpString is shared across the files, so the first OEM transmitter or
        /// receiver file fixes the stem the others must match. Several paths are built as
        /// sourceFolder plus a name, so sourceFolder should end with a separator.
        /// </summary>
        public System.Collections.Generic.List<UpdatePackageContents> ReadContentsFile(string sourceFolder)
        {
            System.Collections.Generic.List<UpdatePackageContents> contentList = new System.Collections.Generic.List<UpdatePackageContents>();


            string[] fileList = System.IO.Directory.GetFiles(sourceFolder, "*.xml");
            string pairedDeviceUpnpString = null;

            if (fileList.Length == 0)
            {
                throw new System.IO.FileNotFoundException("There's no .xml file in " + sourceFolder);
            }
            else
            {
                bool acceptUnsignedPackages = false;
                foreach (string file in fileList)
                {
                    // acceptUnsignedPackages is false, so the result depends only on whether the
                    // ".sig" file exists.
                    if (System.IO.File.Exists(file + ".sig") | acceptUnsignedPackages)
                    {
                        UpdatePackageContents updatePackageContents = ReadFile(sourceFolder, file, ref pairedDeviceUpnpString);
                        if (updatePackageContents != null)
                        {
                            contentList.Add(updatePackageContents);
                        }
                    }
                }
            }
            return contentList;
        }

        /// <summary>
        /// First requires the component's name file to exist in the current directory, when
        /// FILEREQUIRED was set. A target of the form "pcb:subsys" needs PcbNumber to start with
        /// the first part and SubsysID to equal the second, ignoring case. A target containing "-",
        /// or exactly four characters long, only needs the PcbNumber prefix. Any other non-blank
        /// target must equal the serial number exactly. A blank target matches every device.
        /// </summary>
        public static bool IsComponentTargetedMatch(FirmwareComponent component, ProductInformation productInformation)
        {
            bool matchingTarget = true;

            if (component.RequiresComponentNameFileToExist)
            {
                matchingTarget = System.IO.File.Exists(component.Name);
            }

            if (matchingTarget && !string.IsNullOrWhiteSpace(component.TargetDeviceIdentifier))
            {
                if (component.TargetDeviceIdentifier.Contains("-") || component.TargetDeviceIdentifier.Contains(":") || component.TargetDeviceIdentifier.Length == 4)
                {
                    if (component.TargetDeviceIdentifier.Contains(":"))
                    {
                        string[] tokens = component.TargetDeviceIdentifier.Split(':');
                        matchingTarget = productInformation.PcbNumber.StartsWith(tokens[0]) && productInformation.SubsysID.ToUpper() == tokens[1].ToUpper();
                    }
                    else
                    {
                        matchingTarget = productInformation.PcbNumber.StartsWith(component.TargetDeviceIdentifier);
                    }
                }
                else
                {
                    matchingTarget = component.TargetDeviceIdentifier == productInformation.SerialNumber;
                }
            }

            return matchingTarget;
        }

        /// <summary>
        /// Makes a per-device working copy. Components are copied deeply through
        /// FirmwareComponent.Copy; the product information objects, identifier lists and
        /// support-file entries are shared; the string lists are copied entry by entry. Pre- and
        /// post-requisite packages are copied recursively. FileLock is not carried over.
        /// </summary>
        public static UpdatePackageContents Copy(UpdatePackageContents fileContents)
        {
            UpdatePackageContents returningContents = new UpdatePackageContents();
            returningContents.FileName = fileContents.FileName;
            returningContents.UnbrandedProductIdentifier = fileContents.UnbrandedProductIdentifier;
            returningContents.DevicePath = fileContents.DevicePath;
            returningContents.PasswordProtected = fileContents.PasswordProtected;
            returningContents.MaximumHardwareVersion = fileContents.MaximumHardwareVersion;
            returningContents.MinimumHardwareVersion = fileContents.MinimumHardwareVersion;
            returningContents.OriginalProductInformation = fileContents.OriginalProductInformation;
            returningContents.OemProductInformation = fileContents.OemProductInformation;
            returningContents.ProductIdentifierList = fileContents.ProductIdentifierList;
            returningContents.ExcludedPcbRevisionList = fileContents.ExcludedPcbRevisionList;
            returningContents.Version = fileContents.Version;
            returningContents.RequiresEula = fileContents.RequiresEula;
            returningContents.NewServiceStack = fileContents.NewServiceStack;
            returningContents.SuppressFinalReboot = fileContents.SuppressFinalReboot;
            if (fileContents.PreRequisiteUpdatePackage != null)
            {
                returningContents.PreRequisiteUpdatePackage = Copy(fileContents.PreRequisiteUpdatePackage);
            }
            returningContents.PreRequisiteUpdateVersion = fileContents.PreRequisiteUpdateVersion;
            returningContents.PreRequisiteUpdateToCondition = fileContents.PreRequisiteUpdateToCondition;
            if (fileContents.PostRequisiteUpdatePackage != null)
            {
                returningContents.PostRequisiteUpdatePackage = Copy(fileContents.PostRequisiteUpdatePackage);
            }

            // Both new lists are filled from the source's FirmwareComponentList with the same
            // copied objects. Components that exist only in the source's
            // CompleteFirmwareComponentList are therefore not in the copy.
            returningContents.FirmwareComponentList = new System.Collections.Generic.List<FirmwareComponent>();
            returningContents.CompleteFirmwareComponentList = new System.Collections.Generic.List<FirmwareComponent>();
            foreach (FirmwareComponent firmwareComponent in fileContents.FirmwareComponentList)
            {
                // Need a full hard copy because component version can be modified per system by optional components
                FirmwareComponent component = FirmwareComponent.Copy(firmwareComponent);
                returningContents.FirmwareComponentList.Add(component);
                returningContents.CompleteFirmwareComponentList.Add(component);
            }

            foreach (SupportFile supportFile in fileContents.SupportFileList)
            {
                // All of these files will not be modified, safe to use a reference copy
                returningContents.SupportFileList.Add(supportFile);
            }

            // The constructor already made these lists. They are created again and filled entry by
            // entry so that a per-device change does not reach the source package.
            returningContents.ServicesToStopBeforeUpdate = new System.Collections.Generic.List<string>();
            foreach (string service in fileContents.ServicesToStopBeforeUpdate)
            {
                returningContents.ServicesToStopBeforeUpdate.Add(service);
            }

            returningContents.ServicesToStartBeforeUpdate = new System.Collections.Generic.List<string>();
            foreach (string service in fileContents.ServicesToStartBeforeUpdate)
            {
                returningContents.ServicesToStartBeforeUpdate.Add(service);
            }

            returningContents.CommandsToRunBeforeUpdate = new System.Collections.Generic.List<string>();
            foreach (string command in fileContents.CommandsToRunBeforeUpdate)
            {
                returningContents.CommandsToRunBeforeUpdate.Add(command);
            }

            return returningContents;
        }
    }
}
