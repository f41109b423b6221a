using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Zalsavex.Plugin.Core.Utilities
{
    public static class MD5Helper
    {
        /// <summary>
        /// Hash byte array data with MD5.
        /// </summary>
        /// <param name="data">the byte array data.</param>
        /// <returns>the byte array MD5 result.</returns>
        public static byte[] HashData(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        /// <summary>
        /// Generates an MD5 hash from a string.
        /// </summary>
        /// <param name="str">A string to hash.</param>
        /// <returns>A base64 encoded string.</returns>
        public static string ToMD5(string str)
        {
            // Encoding.Default is the system ANSI code page on .NET Framework, so the same string
            // can hash differently on machines with different code pages.
            return Convert.ToBase64String(HashData(Encoding.Default.GetBytes(str)));
        }

        /// <summary>
        /// Creates an MD5 hash from the Mac address of the computer.
        /// This is used in the Fingerprint process.
        /// </summary>
        public static string GetMacAddressMD5()
        {
            try
            {
                // Takes the first adapter that is up and has a non-empty physical address. The
                // order returned by GetAllNetworkInterfaces decides which adapter that is.
                return ToMD5(NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .Select(nic => nic.GetPhysicalAddress()).Where(mac => !string.IsNullOrEmpty(mac.ToString())).First().ToString());
            }
            catch (Exception)
            {
                // Any failure gives an empty string instead of an exception, including no matching
                // adapter, where First throws.
                return string.Empty;
            }
        }
    }
}
