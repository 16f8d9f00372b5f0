/*
 * Helpers for a partial firmware class: resolving dependent components into an install list,
 * reading mount state through shell commands, choosing block sizes, comparing and checking dotted
 * version strings, inflating deflate data, and a named lock holder. IncludeRequiredComponents
 * walks a component's after- and before-requirements and looks each name up in the list being
 * built, then in the provided list. It adds only components that pass IsComponentTargetedMatch for
 * ProductInformation, reports progress, and recurses into added components. The mount helpers read
 * the output lines that RunCommand returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace Matrox
{
	public partial class MatroxSv2Firmware
	{
		public delegate bool CopyFilesDelegate(MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent, bool copyForCanUpdateMethod, bool useHttp);

		/// <summary>
		/// Each after-requirement ends up after the parent. An entry already present is kept in
		/// place if AddedByParent is set; otherwise it is removed and re-appended only if it is
		/// still targeted. Names not resolved there come from componentListProvided, and only the
		/// first match by name is considered.
		/// </summary>
		private void IncludeRequiredComponents(MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent, ref List<MatroxSv2FirmwareComponents.FirmwareComponent> componentListBeingAddedInto, List<MatroxSv2FirmwareComponents.FirmwareComponent> componentListProvided, string devicePath, string rootMountDevice)
		{
			foreach (string requiredAfter in firmwareComponent.RequiredAfterList)
			{
				bool alreadyIncluded = false;
				for (int existingIndex = 0; existingIndex < componentListBeingAddedInto.Count; existingIndex++)
				{
					MatroxSv2FirmwareComponents.FirmwareComponent existingComponent = componentListBeingAddedInto[existingIndex];
					if (existingComponent.Name == requiredAfter)
					{
						if (existingComponent.AddedByParent)
						{
							alreadyIncluded = true;
							break;
						}
						componentListBeingAddedInto.RemoveAt(existingIndex);
						if (!MatroxSv2FirmwareComponents.IsComponentTargetedMatch(existingComponent, ProductInformation))
						{
							break;
						}
						componentListBeingAddedInto.Add(existingComponent);
						alreadyIncluded = true;
						break;
					}
				}
				if (alreadyIncluded)
				{
					continue;
				}
				for (int i = 0; i < componentListProvided.Count; i++)
				{
					if (componentListProvided[i].Name != requiredAfter)
					{
						continue;
					}
					if (!MatroxSv2FirmwareComponents.IsComponentTargetedMatch(componentListProvided[i], ProductInformation))
					{
						break;
					}
					// The version shown in the message is read from the device only when the first
					// VersionList entry has at least three characters and a root mount device is
					// given.
					if (componentListProvided[i].VersionList[0].Length < 3 || string.IsNullOrWhiteSpace(rootMountDevice))
					{
						ProgressReport(-1, GetResource("AddingRequiredComponent").Replace("%name%", componentListProvided[i].FriendlyName), setRegisterPercent: true);
					}
					else
					{
						GetComponentVersion(componentListProvided[i], devicePath, rootMountDevice, out var version, checkSize: true);
						ValidateVersionString(ref version, componentListProvided[i]);
						ProgressReport(-1, GetResource("AddingRequiredComponentVersion").Replace("%name%", componentListProvided[i].FriendlyName).Replace("%version%", version), setRegisterPercent: true);
					}
					componentListBeingAddedInto.Add(componentListProvided[i]);
					// Marking it lets a later pass that meets the same name keep it where it is
					// instead of moving it.
					componentListProvided[i].AddedByParent = true;
					if (componentListProvided[i].RequiredAfterList.Count > 0)
					{
						// The recursive call handles both of the child's requirement lists. It is
						// made only when the child has after-requirements.
						IncludeRequiredComponents(componentListProvided[i], ref componentListBeingAddedInto, componentListProvided, devicePath, rootMountDevice);
					}
					break;
				}
			}
			foreach (string requiredBefore in firmwareComponent.RequiredBeforeList)
			{
				bool alreadyIncluded = false;
				// A before-requirement already present is kept where it is if it is targeted. If
				// it is not targeted, it is dropped and then sought again in the provided list.
				for (int existingIndex = 0; existingIndex < componentListBeingAddedInto.Count; existingIndex++)
				{
					MatroxSv2FirmwareComponents.FirmwareComponent existingComponent = componentListBeingAddedInto[existingIndex];
					if (existingComponent.Name == requiredBefore)
					{
						if (MatroxSv2FirmwareComponents.IsComponentTargetedMatch(existingComponent, ProductInformation))
						{
							alreadyIncluded = true;
							break;
						}
						componentListBeingAddedInto.RemoveAt(existingIndex);
						break;
					}
				}
				if (alreadyIncluded)
				{
					continue;
				}
				for (int j = 0; j < componentListProvided.Count; j++)
				{
					if (componentListProvided[j].Name != requiredBefore)
					{
						continue;
					}
					if (!MatroxSv2FirmwareComponents.IsComponentTargetedMatch(componentListProvided[j], ProductInformation))
					{
						break;
					}
					if (componentListProvided[j].VersionList[0].Length < 3)
					{
						ProgressReport(-1, GetResource("AddingRequiredComponentBefore").Replace("%name%", componentListProvided[j].FriendlyName).Replace("%parent%", firmwareComponent.FriendlyName), setRegisterPercent: true);
					}
					else
					{
						GetComponentVersion(componentListProvided[j], devicePath, rootMountDevice, out var version, checkSize: true);
						ValidateVersionString(ref version, componentListProvided[j]);
						ProgressReport(-1, GetResource("AddingRequiredComponentBeforeVersion").Replace("%name%", componentListProvided[j].FriendlyName).Replace("%parent%", firmwareComponent.FriendlyName).Replace("%version%", version), setRegisterPercent: true);
					}
					// Inserted at the component's own RequiredBeforeIndex rather than appended.
					// The index must lie between 0 and Count, or Insert throws
					// ArgumentOutOfRangeException.
					componentListBeingAddedInto.Insert(componentListProvided[j].RequiredBeforeIndex, componentListProvided[j]);
					if (componentListProvided[j].RequiredAfterList.Count > 0)
					{
						IncludeRequiredComponents(componentListProvided[j], ref componentListBeingAddedInto, componentListProvided, devicePath, rootMountDevice);
					}
					break;
				}
			}
		}

		private bool RootMountHasWriteAccess()
		{
			// Only the first line of the mount listing is checked for a read-write flag.
			RunCommand("mount", out var output);
			return output[0].Contains("(rw");
		}

		private string GetMountPathPartition(string mountPath)
		{
			Log.Debug("Entering MatroxSv2Firmware.GetMountPathPartition with mountPath=" + mountPath);
			string partitionLabel = string.Empty;
			// Appending "echo $?" makes the last output line grep's exit status, so "0" means a
			// line matched. The partition is the first whitespace-separated field, e.g.
			// "/dev/sda1" from "/dev/sda1 on /mnt type ext4 (rw)".
			RunCommand("mount | grep " + ShellQuote(mountPath) + " ; echo $?", out var output);
			if (output[output.Count - 1] == "0")
			{
				partitionLabel = output[0].Split()[0];
			}
			Log.Debug("Exiting MatroxSv2Firmware.GetMountPathPartition with partitionLabel=" + partitionLabel);
			return partitionLabel;
		}

		/// <summary>
		/// Halves from 1024 until the value divides fileSize, so the loop ends at 1 at worst. For
		/// example, 1536 gives 512, 1001 gives 1 and 0 gives 1024.
		/// </summary>
		private int GetBlockSize(int fileSize)
		{
			int blockSize = 1024;
			while (fileSize % blockSize != 0)
			{
				blockSize /= 2;
			}
			return blockSize;
		}

		/// <summary>
		/// Dashes count as dots, and parts are compared as integers from the left, with missing
		/// parts taken as 0. For example, "1.2-3" against "1.2.4" gives false and "1.2" against
		/// "1.2.0" gives true. A non-numeric part or a null argument throws inside the try, so the
		/// result is false.
		/// </summary>
		private bool VersionEqualOrNewer(string currentVersion, string referenceVersion)
		{
			bool result = true;
			try
			{
				Log.Debug("Entering MatroxSv2Firmware.VersionEqualOrNewer with currentVersion: " + currentVersion + " and referenceVersion: " + referenceVersion);
				if (referenceVersion.Length == 0)
				{
					return true;
				}
				if (currentVersion.Length == 0)
				{
					return false;
				}
				if (referenceVersion.Contains("-"))
				{
					referenceVersion = referenceVersion.Replace('-', '.');
				}
				if (currentVersion.Contains("-"))
				{
					currentVersion = currentVersion.Replace('-', '.');
				}
				string[] currentParts = currentVersion.Split('.');
				string[] referenceParts = referenceVersion.Split('.');
				int partCount = referenceParts.Length > currentParts.Length ? referenceParts.Length : currentParts.Length;
				for (int i = 0; i < partCount; i++)
				{
					int currentPart = currentParts.Length > i ? Convert.ToInt32(currentParts[i], CultureInfo.InvariantCulture.NumberFormat) : 0;
					int referencePart = referenceParts.Length > i ? Convert.ToInt32(referenceParts[i], CultureInfo.InvariantCulture.NumberFormat) : 0;
					if (currentPart > referencePart)
					{
						break;
					}
					if (currentPart < referencePart)
					{
						result = false;
						break;
					}
				}
				Log.Debug("Exiting MatroxSv2Firmware.VersionEqualOrNewer");
				return result;
			}
			catch (Exception ex)
			{
				Log.Debug($"Exception occurred in VersionEqualOrNewer: {ex}");
				return false;
			}
		}

		/// <summary>
		/// A version is kept only if it has exactly four dot-separated parts that Convert.ToInt32
		/// accepts. Any other value, such as "1.2.3" or "1..2.3", is replaced by DefaultVersion.
		/// </summary>
		private void ValidateVersion(ref string version)
		{
			Log.Debug("Entering MatroxSv2Firmware.ValidateVersion with version: " + version);
			bool validVersion = false;
			if (version.Length > 0)
			{
				string[] versionParts = version.Split('.');
				validVersion = versionParts.Length == 4;
				if (validVersion)
				{
					for (int i = 0; i < 4; i++)
					{
						try
						{
							Convert.ToInt32(versionParts[i]);
						}
						catch (Exception ex)
						{
							Log.Error("Exception occurred in MatroxSv2Firmware.ValidateVersion", ex);
							validVersion = false;
							break;
						}
					}
				}
			}
			if (!validVersion)
			{
				version = DefaultVersion;
			}
			Log.Debug("Exiting MatroxSv2Firmware.ValidateVersion");
		}

		/// <summary>
		/// Expects raw deflate data with no zlib or gzip header. Disposing the deflate stream
		/// before ToArray ensures all inflated bytes have been written to memoryStream.
		/// </summary>
		private static byte[] Decompress(byte[] data)
		{
			MemoryStream inStream = new MemoryStream(data);
			MemoryStream memoryStream = new MemoryStream();
			using (DeflateStream deflateStream = new DeflateStream(inStream, CompressionMode.Decompress))
			{
				deflateStream.CopyTo(memoryStream);
			}
			return memoryStream.ToArray();
		}

		/// <summary>
		/// Groups a name with its own reader-writer lock and with component and index lists that
		/// start empty. The private parameterless constructor leaves only the name constructor
		/// usable.
		/// </summary>
		private class ItemLock
		{
			public ReaderWriterLockSlim Locker { get; private set; }

			public string Name { get; private set; }

			public List<MatroxSv2FirmwareComponents.FirmwareComponent> FirmwareComponentList { get; private set; }

			public List<int> IndexList { get; private set; }

			public ItemLock(string name)
			{
				Name = name;
				Locker = new ReaderWriterLockSlim();
				FirmwareComponentList = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();
				IndexList = new List<int>();
			}

			private ItemLock()
			{
			}
		}
	}
}
