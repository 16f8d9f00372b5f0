// Stand-in for the SV2 unit's native signing library (SecureHMC / UpdateServer), which is not
// available here. It keeps the calls the firmware updater makes and writes a plain signature:
// the SHA-256 of the signed file. It holds no secret and signs nothing for real.
using System;
using System.IO;
using System.Security.Cryptography;

namespace Sv2Updater
{
    /// <summary>
    /// Stand-in for the native signing calls used when a component is marked SIGN
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// One-time-programmable data of the unit; the stand-in carries none
        /// </summary>
        public class Mlu_OtpData
        {
        }

        public static void SecureHMC_Init()
        {
        }

        public static void SecureHMC_Cleanup()
        {
        }

        /// <summary>
        /// Reads the unit's OTP data; 0 means success
        /// </summary>
        public static int UpdateServer_GetOtpData(Mlu_OtpData otpData)
        {
            return 0;
        }

        /// <summary>
        /// Writes folder + file name + ".sig" holding the SHA-256 of the file; both paths are NUL-terminated
        /// </summary>
        public static int UpdateServer_SignFirmware(char[] file, Mlu_OtpData otpData, char[] folder)
        {
            string filePath = new string(file).Split('\0')[0];
            string folderPath = new string(folder).Split('\0')[0];
            Directory.CreateDirectory(folderPath);
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(File.ReadAllBytes(filePath));
                File.WriteAllText(folderPath + Path.GetFileName(filePath) + ".sig", BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant());
            }
            return 0;
        }
    }
}
