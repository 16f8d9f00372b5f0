/*
 * Keeps the device's info records in step with the product information of a firmware object and
 * writes them back to the device through shell commands. The firmware constructor loads the
 * records with Initialize. SetComponentVersion edits record 3 and raises ComponentListChanged, and
 * CommitChangesToFile acts only while that flag is set: it rebuilds the info1.gg link and files,
 * rewrites info2.gg from OEM data and merges record 3 into info3.gg, then clears the flag.
 * DeleteComponentEntry edits info3.gg on the device at once. Partitions are named by appending p1,
 * p2 or p3 to the device path passed in.
 */
using System;
using System.Collections.Generic;
using Matrox;
using log4net;

namespace Utilities.Device
{
    public class DevicePersistentInfoUpdater : DevicePersistentInfoBase
    {
        #region Constants/ static
        /// <summary>
        /// Suffixes appended to a device path: "X" plus ReadWriteFileSystemDevice names partition
        /// "Xp2".
        /// </summary>
        private const string MaintenanceFileSystemDevice = "p1";
        private const string ReadWriteFileSystemDevice = "p2";
        private const string StandardFileSystemDevice = "p3";

        private const string Info1File = "info1.gg";
        private const string Info2File = "info2.gg";
        private const string Info3File = "info3.gg";

        private const string InfoFolder = "/etc/device/";
        /// <summary>
        /// Upper-case names that the list constructor routes into record 1; every other name goes
        /// to record 3.
        /// </summary>
        private static List<string> info1Items = new List<string> { "PRODUCTNAME", "PCBNUMBER", "SERIALNUMBER", "SUBSYSID", "HARDWAREVERSION", "MODELDESCRIPTION" };
        #endregion

        #region Member Variables
        /// <summary>
        /// Every device read and write runs through this object; the list constructor leaves it
        /// null, and the methods that touch the device need it set.
        /// </summary>
        public MatroxSv2Firmware firmware;
        #endregion

        #region Constructors
        public DevicePersistentInfoUpdater(MatroxSv2Firmware matroxSv2Firmware)
        {
            firmware = matroxSv2Firmware;
            // Runs after firmware is assigned because the file reader needs it to run commands;
            // with firmware still null every record would load empty.
            Initialize();
        }

        /// <summary>
        /// Builds records without a firmware link; keys are upper-cased and matched against
        /// info1Items, so names in any case land in record 1 or 3. Duplicate names throw from Add.
        /// </summary>
        public DevicePersistentInfoUpdater(List<NameValuePair> infoList)
        {
            foreach (NameValuePair pair in infoList)
            {
                if (info1Items.Contains(pair.Name.ToUpperInvariant()))
                {
                    PersistentInfo1.Add(pair.Name.ToUpperInvariant(), pair.Value);
                }
                else
                {
                    PersistentInfo3.Add(pair.Name.ToUpperInvariant(), pair.Value);
                }
            }
        }

        private DevicePersistentInfoUpdater()
        { }
        #endregion

        #region Properties
        /// <summary>
        /// Set by SetComponentVersion and cleared only at the end of a commit that mounted p2;
        /// CommitChangesToFile does nothing while it is false.
        /// </summary>
        public bool ComponentListChanged { get; set; }
        #endregion

        #region Public methods
        /// <summary>
        /// Names are upper-cased and versions compared ordinally: a stored "1.2" set to "1.2"
        /// leaves the flag alone, while "1.3" replaces it and sets the flag. A new name is added
        /// and also sets the flag.
        /// </summary>
        public void SetComponentVersion(string componentName, string componentVersion)
        {
            string currentVersion = null;
            if (PersistentInfo3.TryGetValue(componentName.ToUpperInvariant(), out currentVersion))
            {
                if (currentVersion != componentVersion)
                {
                    PersistentInfo3[componentName.ToUpperInvariant()] = componentVersion;
                    ComponentListChanged = true;
                }
            }
            else
            {
                PersistentInfo3.Add(componentName.ToUpperInvariant(), componentVersion);
                ComponentListChanged = true;
            }
        }

        /// <summary>
        /// Copies record 3 into name/value pairs with upper-case names, in the dictionary's
        /// enumeration order.
        /// </summary>
        public List<NameValuePair> GetComponentVersionList()
        {
            List<NameValuePair> returnList = new List<NameValuePair>();
            foreach (var pair in PersistentInfo3)
            {
                returnList.Add(new NameValuePair(pair.Key, pair.Value));
            }
            return returnList;
        }

        public void DeleteComponentEntry(string componentName, string devicePath)
        {
            // Uses the current mount path of the p2 partition without mounting it; nothing happens
            // if no path comes back or the file cannot be read.
            string pathP2 = firmware.GetPartitionMountPath(devicePath + ReadWriteFileSystemDevice);
            if (!string.IsNullOrWhiteSpace(pathP2))
            {
                string filePath = pathP2 + "/firmware/info3.gg";
                List<string> response = null;
                // "echo $?" leaves cat's exit status as the last line, which is checked and then
                // stripped before the content is used.
                firmware.RunCommand("cat " + filePath + " ; echo $?", out response);
                if (response[response.Count -1] == "0")
                {
                    response.RemoveAt(response.Count -1);
				    bool changed = false;
                    for (int i=0; i < response.Count; i++)
					{
						// Compares the part before the first '=' ignoring case and removes only
						// the first matching line.
						if (response[i].Split('=')[0].ToUpper() == componentName.ToUpper())
						{
							response.RemoveAt(i);
							changed = true;
							break;
						}
					}
					if (changed)
					{
						// Record 3 loses the entry only when the file had it.
						PersistentInfo3.Remove(componentName.ToUpperInvariant());
						List<string> commands = new List<string>();
						// The file is deleted and rebuilt with one quoted append per kept line;
						// the status of this batch is not checked.
						commands.Add("rm " + filePath);
						foreach (string line in response)
						{
							commands.Add("echo " + ShellQuote(line) + " >> " + filePath);
						}
                        commands.Add("echo $?");
						firmware.RunCommands(commands, out response);
					}
                }
            }
		}

        /// <summary>
        /// Builds info1.gg lines as Name=value from the product. Any exception ends the list early
        /// and is swallowed: with OriginalProductInformation null, the six lines up to SubsysID are
        /// returned.
        /// </summary>
        public static List<string> CreateInfoFile(ProductInformation product)
        {
            List<string> fileLines = new List<string>();
            try
            {
                fileLines.Add("ProductName=" + product.ProductIdentifier);
                fileLines.Add("SKU=" + product.SKU);
                fileLines.Add("HardwareVersion=" + product.HardwareRevision.ToString());
                fileLines.Add("SerialNumber=" + product.SerialNumber);
                fileLines.Add("PcbNumber=" + product.PcbNumber);
                fileLines.Add("SubsysID=" + product.SubsysID);
                fileLines.Add("UPnPDevicePrefix=" + product.OriginalProductInformation.UpnpIdentifier);
                fileLines.Add("Manufacturer=" + product.OriginalProductInformation.Manufacturer);
                fileLines.Add("ManufacturerUrl=" + product.OriginalProductInformation.ManufacturerUrl);
                fileLines.Add("ModelDescription=" + MatroxSv2FirmwareComponents.GetModelFromList(product.OriginalProductInformation.ModelList, product.SubsysID, product.ProductIdentifier));
                fileLines.Add("ModelUrl=" + product.OriginalProductInformation.ModelUrl);
                // The port priority line is written only when it is set.
                if (!string.IsNullOrWhiteSpace(product.OriginalProductInformation.EthernetPortPriority))
                {
                    fileLines.Add("EthernetPortPriority=" + product.OriginalProductInformation.EthernetPortPriority);
                }
            }
            catch
            {}
            return fileLines;
        }

        public void CommitChangesToFile(string devicePath)
        {
            if (ComponentListChanged)
            {
                List<string> response = null;
                List<string> commands = new List<string>();
                // Mounts the device's p2 partition, whose firmware folder holds the info1.gg link
                // and info3.gg. If no path comes back the method returns with the flag still set.
                string pathP2 = firmware.MountPartition(devicePath + ReadWriteFileSystemDevice, true, 1, "/rw/");
                if (!string.IsNullOrWhiteSpace(pathP2))
                {
                    string infoPath = pathP2 + "/firmware/";
                    // The info1 work runs only when the original product has a manufacturer.
                    if (!string.IsNullOrWhiteSpace(firmware.ProductInformation.OriginalProductInformation.Manufacturer))
                    {
                        bool isDataP1orTestind = false;
                        // With ModifyParFile or Rebrand set, the check of the existing link is
                        // skipped, which forces the rebuild below.
                        if ((!firmware.ModifyParFile) && (!MatroxSv2Firmware.Rebrand))
                        {
                            firmware.RunCommand("ls -l " + infoPath + "info1.gg ; echo $?", out response);
                            if (response[response.Count - 1] == "0")
                            {
                                // The last field of the ls -l line is taken as the path the link
                                // points to. That path is then checked for existence and for a
                                // line starting with PRODUCTNAME, case-insensitive.
                                string[] responseItems = response[0].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries); // If 0 then 'filename ... data-p1/etc/device/info1.gg'
                                // Output is discarded, so the only line left is the exit status
                                // from echo $?.
                                firmware.RunCommand("ls " + responseItems[responseItems.Length - 1] + " >& /dev/null 2> /dev/null ; echo $?", out response);
                                if (response[0] == "0")
                                {
                                    firmware.RunCommand("cat " + responseItems[responseItems.Length - 1], out response);
                                    // if found the ProductName tag, then the linked info1 file is good
                                    foreach (string line in response)
                                    {
                                        if (line.ToUpper().StartsWith("PRODUCTNAME"))
                                        {
                                            isDataP1orTestind = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // The info1 files are rebuilt when the link target was missing, unreadable
                        // or had no PRODUCTNAME line.
                        if (!isDataP1orTestind)
                        {
                            bool isDataP3 = false;
                            // The p3 and p1 partitions are probed the same way; here they are
                            // mounted with false as the second argument, and again with true
                            // before being written below.
                            string pathP3 = firmware.MountPartition(devicePath + StandardFileSystemDevice, false, 1);
                            if (!string.IsNullOrWhiteSpace(pathP3))
                            {
                                firmware.RunCommand("ls " + pathP3 + "/etc/device/info1.gg >& /dev/null 2> /dev/null ; echo $?", out response);
                                if (response[0] == "0")
                                {
                                    firmware.RunCommand("cat " + pathP3 + "/etc/device/info1.gg", out response);
                                    // if found the ProductName tag, then datap3 is good
                                    foreach (string line in response)
                                    {
                                        if (line.ToUpper().StartsWith("PRODUCTNAME"))
                                        {
                                            isDataP3 = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            bool isTestInd = false;
                            string pathMaintenance = firmware.MountPartition(devicePath + MaintenanceFileSystemDevice, false, 1);
                            if (!string.IsNullOrWhiteSpace(pathMaintenance))
                            {
                                firmware.RunCommand("ls " + pathMaintenance + "/etc/device/info1.gg >& /dev/null 2> /dev/null ; echo $?", out response);
                                if (response[0] == "0")
                                {
                                    firmware.RunCommand("cat " + pathMaintenance + "/etc/device/info1.gg", out response);
                                    // if found the ProductName tag, then the maintenance partition is good
                                    foreach (string line in response)
                                    {
                                        if (line.ToUpper().StartsWith("PRODUCTNAME"))
                                        {
                                            isTestInd = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            // When neither flag is set and either partition is good, its info?.gg
                            // files are copied to the other one, with p3 taking precedence when
                            // both are good; otherwise a new info1.gg is generated.
                            if ((!firmware.ModifyParFile) && (!MatroxSv2Firmware.Rebrand) && (isDataP3 || isTestInd))
                            {
                                // if found one of the ProductName tags, then the corresponding /etc/device/ folder is good and copy its files over to the other folder
                                if (isDataP3)
                                {
                                    pathMaintenance = firmware.MountPartition(devicePath + MaintenanceFileSystemDevice, true, 1);
                                    if (!string.IsNullOrWhiteSpace(pathMaintenance))
                                    {
                                        // The glob info?\.gg matches info, one character, then a
                                        // literal .gg, so both info1.gg and info2.gg are copied.
                                        firmware.RunCommand("mkdir -p " + pathMaintenance + "/etc/device/ ; cp " + pathP3 + "/etc/device/info?\\.gg " + pathMaintenance + InfoFolder);
                                    }
                                }
                                else
                                {
                                    pathP3 = firmware.MountPartition(devicePath + StandardFileSystemDevice, true, 1);
                                    if (!string.IsNullOrWhiteSpace(pathP3))
                                    {
                                        firmware.RunCommand("mkdir -p " + pathP3 + "/etc/device/ ; cp " + pathMaintenance + "/etc/device/info?\\.gg " + pathP3 + InfoFolder);
                                    }
                                }
                            }
                            else
                            {
                                // keep the HDCP key of the current info1 file and write a new info1 file
                                pathP3 = firmware.MountPartition(devicePath + StandardFileSystemDevice, true, 1);
                                // HDCPKEY is read from the running system's /etc/device/info1.gg,
                                // not from a partition. A line counts only if splitting on '='
                                // gives exactly two parts and the name is exactly HDCPKEY, so
                                // "HDCPKEY=a=b" is skipped; the last match wins.
                                firmware.RunCommand("cat /etc/device/info1.gg", out response);
                                string hdcpKey = null;
                                foreach (string line in response)
                                {
                                    string[] lineItems = line.Split('=');
                                    if ((lineItems.Length == 2) && (lineItems[0] == "HDCPKEY"))
                                    {
                                        hdcpKey = lineItems[1];
                                    }
                                }

                                if (!string.IsNullOrWhiteSpace(pathP3))
                                {
                                    string newPath = pathP3 + "/etc/device/info1.gg";
                                    List<string> fileContent = CreateInfoFile(firmware.ProductInformation);
                                    commands.Add("mkdir -p " + pathP3 + InfoFolder);
                                    // The old file is removed first because each line is appended
                                    // with >>.
                                    commands.Add("rm -f " + newPath);
                                    foreach (string line in fileContent)
                                    {
                                        commands.Add("echo " + ShellQuote(line) + " >> " + newPath);
                                    }
                                    if (!string.IsNullOrWhiteSpace(hdcpKey))
                                    {
                                        // The preserved key goes after the product lines.
                                        commands.Add("echo " + ShellQuote("HDCPKEY=" + hdcpKey) + " >> " + newPath);
                                    }
                                    // Makes the new file read-only for all users (mode 0444).
                                    commands.Add("chmod 0444 " + newPath);
                                    commands.Add("echo $?");
                                    firmware.RunCommands(commands, out response);
                                    commands.Clear();

                                    pathMaintenance = firmware.MountPartition(devicePath + MaintenanceFileSystemDevice, true, 1);
                                    if (!string.IsNullOrWhiteSpace(pathMaintenance))
                                    {
                                        // The maintenance partition gets a copy of the new file,
                                        // after its old one is removed.
                                        firmware.RunCommand("mkdir -p " + pathMaintenance + "/etc/device/ ; rm -f " + pathMaintenance + "/etc/device/info1.gg ; cp " + pathP3 + "/etc/device/info1.gg " + pathMaintenance + InfoFolder, out response);
                                    }
                                }
                            }

                            // In every rebuild case, including a failed p3 mount, the
                            // firmware-folder info1.gg is replaced with a link to
                            // /etc/device/info1.gg.
                            commands.Add("rm " + infoPath + Info1File);
                            commands.Add("ln -s /etc/device/info1.gg " + infoPath + "info1.gg ; echo $?");
                            firmware.RunCommands(commands, out response);
                            commands.Clear();
                        }
                    }
                    // info2.gg is rewritten only when this ends up true.
                    bool isInfo2Changed = false;
                    if (string.IsNullOrWhiteSpace(firmware.ProductInformation.OemProductInformation.Manufacturer))
                    {
                        // With no OEM manufacturer, only a Rebrand device that already has
                        // /etc/device/info2.gg rewrites it, from record 2 as loaded.
                        if (MatroxSv2Firmware.Rebrand) // This code should be done only on rebranded Devices
                        {  
                            firmware.RunCommand("ls /etc/device/info2.gg >& /dev/null 2> /dev/null ; echo $?", out response);
                            if (response[0] == "0")
                            {
                                isInfo2Changed = true;
                            }
                        }
                    }
                    else
                    {
                        // Each OEM field is compared with record 2 under its upper-cased name.
                        // ProductName and ModelDescription both come from the OEM model list and
                        // stay null when that list is empty.
                        string[] info2Items = { "ProductName", "UPnPDevicePrefix", "Manufacturer", "ManufacturerUrl", "ModelDescription", "ModelUrl" };
                        foreach (string item in info2Items)
                        {
                            string value = null;
                            switch (item)
                            {
                                case "ProductName":
                                    if (firmware.ProductInformation.OemProductInformation.ModelList.Count > 0)
                                    {
                                        value = MatroxSv2FirmwareComponents.GetModelFromList(firmware.ProductInformation.OemProductInformation.ModelList, firmware.ProductInformation.SubsysID, firmware.ProductInformation.ProductIdentifier);
                                    }
                                    break;
                                case "UPnPDevicePrefix":
                                    value = firmware.ProductInformation.OemProductInformation.UpnpIdentifier;
                                    break;
                                case "Manufacturer":
                                    value = firmware.ProductInformation.OemProductInformation.Manufacturer;
                                    break;
                                case "ManufacturerUrl":
                                    value = firmware.ProductInformation.OemProductInformation.ManufacturerUrl;
                                    break;
                                case "ModelDescription":
                                    if (firmware.ProductInformation.OemProductInformation.ModelList.Count > 0)
                                    {
                                        value = MatroxSv2FirmwareComponents.GetModelFromList(firmware.ProductInformation.OemProductInformation.ModelList, firmware.ProductInformation.SubsysID, firmware.ProductInformation.ProductIdentifier);
                                    }
                                    break;
                                case "ModelUrl":
                                    value = firmware.ProductInformation.OemProductInformation.ModelUrl;
                                    break;
                                default:
                                    break;
                            }
                            bool isSameValue = false;
                            // Blank OEM values count as unchanged, so they never clear a stored
                            // value.
                            if (string.IsNullOrWhiteSpace(value))
                            {
                                isSameValue = true;
                            }
                            else
                            {
                                string storedValue = null;
                                // A non-blank field missing from record 2 counts as a change and
                                // is added.
                                if (PersistentInfo2.TryGetValue(item.ToUpper(), out storedValue))
                                {
                                    isSameValue = (storedValue == value);
                                }
                            }
                            if (!isSameValue)
                            {
                                PersistentInfo2[item.ToUpper()] = value;
                                isInfo2Changed = true;
                            }
                        }
                    }
                    if (isInfo2Changed)
                    {
                        // The new info2.gg is built on p3 from all of record 2, then copied to the
                        // maintenance partition.
                        string pathP3 = firmware.MountPartition(devicePath + StandardFileSystemDevice, true, 1);
                        if (!string.IsNullOrWhiteSpace(pathP3))
                        {
                            string newPath = pathP3 + "/etc/device/info2.gg";
                            commands.Add("mkdir -p " + pathP3 + InfoFolder);
                            commands.Add("rm -f " + newPath);
                            foreach (KeyValuePair<string, string> pair in PersistentInfo2)
                            {
                                // A value loaded as blank is null here and prints as "KEY=".
                                commands.Add("echo " + ShellQuote(pair.Key + "=" + pair.Value) + " >> " + newPath);
                            }
                            commands.Add("echo $?");
                            firmware.RunCommands(commands, out response);
                            commands.Clear();

                            string pathMaintenance = firmware.MountPartition(devicePath + MaintenanceFileSystemDevice, true, 1);
                            if (!string.IsNullOrWhiteSpace(pathMaintenance))
                            {
                                firmware.RunCommand("mkdir -p " + pathMaintenance + "/etc/device/ ; rm -f " + pathMaintenance + "/etc/device/info2.gg", out response);
                                firmware.RunCommand("cp " + pathP3 + "/etc/device/info2.gg " + pathMaintenance + InfoFolder, out response);
                            }
                        }
                    }

                    // Rebuilds info3.gg in the firmware folder: the delete is queued first, then
                    // the kept old lines, then every record 3 entry.
                    string filePath = infoPath + Info3File;
                    firmware.RunCommand("cat " + filePath + " ; echo $?", out response);
                    commands.Add("rm " + infoPath + "info3.gg >& /dev/null");
                    // When the read fails, the file is rebuilt from record 3 alone.
                    if (response[response.Count -1] == "0")
					{
                        response.RemoveAt(response.Count -1);
                        foreach (string line in response)
						{
							bool match = false;
							foreach (KeyValuePair<string, string> pair in PersistentInfo3)
							{
								// Lines whose name, in any case, is a record key are dropped here
								// and rewritten below with the record's value.
								if (line.Split('=')[0].ToUpperInvariant() == pair.Key)
								{
									match = true;
									break;
								}
							}
							if (!match)
							{
								commands.Add("echo " + ShellQuote(line) + " >> " + filePath);
							}
						}
					}
					foreach (KeyValuePair<string, string> pair in PersistentInfo3)
					{
						commands.Add("echo " + ShellQuote(pair.Key + "=" + pair.Value) + " >> " + filePath);
					}
					commands.Add("echo $?");
                    firmware.RunCommands(commands, out response);

                    // Reached only after p2 was mounted.
                    ComponentListChanged = false;
                }
            }
        }
        #endregion

        #region Protected methods
        /// <summary>
        /// Opens the file with the given path, and saves the information in the dictionary
        /// </summary>
        /// <param name="filePath">Full path to the file, including the file name</param>
        /// <returns></returns>
        protected override Dictionary<string, string> GetPersistentInfoFromFile(string filePath)
        {
            // Reads Name=value lines, each split at its first '=', so "A=b=c" gives key A and
            // value "b=c". Names are upper-cased, blank values are stored as null, a repeated name
            // keeps its last value, and lines without '=' or with a blank name are skipped.
            Dictionary<string, string> persistentInfo = new Dictionary<string, string>();
            // Without a firmware link an empty record is returned; a file that is not on the
            // device gives null, so Initialize tries the alternate path.
            if (firmware != null)
            {
                List<string> resultList = null;
                // ls output is discarded, so the first line is its exit status.
                firmware.RunCommand("ls " + filePath + " >& /dev/null 2> /dev/null ; echo $?", out resultList);
                if (resultList[0] == "0")
                {
                    firmware.RunCommand("cat " + filePath, out resultList);

                    foreach (string line in resultList)
                    {
                        if (line.Contains("="))
                        {
                            string[] lineItems = line.Split(new char[] { '=' }, 2);
                            if (!string.IsNullOrWhiteSpace(lineItems[0]))
                            {
                                persistentInfo[lineItems[0].ToUpperInvariant()] = string.IsNullOrWhiteSpace(lineItems[1]) ? null : lineItems[1];
                            }
                        }
                    }
                }
                else
                {
                    persistentInfo = null;
                }
            }
            return persistentInfo;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Wraps a value in single quotes so the shell takes it literally
        /// </summary>
        private static string ShellQuote(string value)
        {
            // A null value gives ''; each embedded single quote is written as '\'' so the quoted
            // run stays unbroken.
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }
        #endregion
    }
}
