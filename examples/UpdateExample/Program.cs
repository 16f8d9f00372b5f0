/*
 * Walks through one update from the command line. It reads the first package in the folder given
 * as the first argument and checks that package's files. It then opens the local unit and fills
 * the firmware's product information from the unit's persistent info values and the package's
 * branding. After copying the tools and taking the lock, it asks whether the package can be
 * applied and updates only when the answer is Success. Finally it prints the board's test-mode
 * state and releases the lock, with every progress message going through Print.
 */
using System;
using Matrox;
using Utilities.Device;

namespace UpdateExample
{
    /// <summary>
    /// Reads an update package, checks the SV2 unit against it and updates what it needs
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Throws IndexOutOfRangeException when the program is started without an argument.
            string packageFolder = args[0];
            MatroxSv2FirmwareComponents reader = new MatroxSv2FirmwareComponents();
            // Only the first package that the folder yields is used; any others are ignored.
            MatroxSv2FirmwareComponents.UpdatePackageContents package = reader.ReadContentsFile(packageFolder)[0];
            Console.WriteLine("Package: " + package.FileName + ", version " + package.Version);
            // The validation result is only printed; the steps below run whether it passed or not.
            Console.WriteLine("Package valid: " + reader.ValidateComponents(packageFolder, package, Print));

            MatroxSv2LocalDevice device = new MatroxSv2LocalDevice(Print, packageFolder, null);
            MatroxSv2Firmware firmware = device.Firmware;
            DevicePersistentInfoUpdater info = firmware.DevicePersistentInfo;
            // Replaces whatever product information the firmware held, so only the values set
            // below and the defaults of the new object apply.
            firmware.ProductInformation = new ProductInformation();
            firmware.ProductInformation.ProductIdentifier = info.GetValueFromCombinedPersistentInfo("ProductName");
            firmware.ProductInformation.SerialNumber = info.GetValueFromCombinedPersistentInfo("SerialNumber");
            firmware.ProductInformation.PcbNumber = info.GetValueFromCombinedPersistentInfo("PcbNumber");
            firmware.ProductInformation.SubsysID = info.GetValueFromCombinedPersistentInfo("SubsysID");
            // The branding comes from the package rather than from the unit, so CanUpdate and
            // UpdateComponents see the package's original and OEM values.
            firmware.ProductInformation.OriginalProductInformation = package.OriginalProductInformation;
            firmware.ProductInformation.OemProductInformation = package.OemProductInformation;
            Console.WriteLine("Unit: " + firmware.ProductInformation.ProductIdentifier + ", serial number " + firmware.ProductInformation.SerialNumber);

            device.CopyTools();
            Console.WriteLine("Locked: " + device.Lock());
            UpdateReturnState check = firmware.CanUpdate(package, 0, null, true);
            Console.WriteLine("CanUpdate: " + check);
            // Any other result, such as UpdateNotRequired or DeviceCannotBeUpdated, skips both the
            // restart query and the update.
            if (check == UpdateReturnState.Success)
            {
                Console.WriteLine("Components to update before a restart: " + firmware.ComponentRequiresRestart(package, true));
                Console.WriteLine("UpdateComponents: " + firmware.UpdateComponents(package));
            }

            ValidateBoard board = new ValidateBoard(device);
            board.IsMeOSInTestMode();
            board.PrintInfo();
            device.Unlock();
            Console.WriteLine("Unlocked");
        }

        static void Print(int percent, string message)
        {
            // A negative percent drops the prefix: (40, "x") prints "40% x", while (-1, "x")
            // prints just "x".
            Console.WriteLine((percent >= 0 ? percent + "% " : string.Empty) + message);
        }
    }
}
