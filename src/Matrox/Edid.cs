using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Matrox
{
    /// <summary>
    /// Helpers for EDID data files
    /// </summary>
    public static class Edid
    {
        /// <summary>
        /// Lower-case hex MD5 of the EDID file, used as the version of an EDID component
        /// </summary>
        public static string GetEdidMd5Sum(string path)
        {
            StringBuilder result = new StringBuilder();
            using (MD5 md5 = MD5.Create())
            {
                foreach (byte b in md5.ComputeHash(File.ReadAllBytes(path)))
                {
                    result.Append(b.ToString("x2"));
                }
            }
            return result.ToString();
        }
    }
}
