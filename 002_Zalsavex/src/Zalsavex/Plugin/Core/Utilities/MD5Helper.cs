using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Zalsavex.Plugin.Core.Utilities
{
	// MD5 utility for creating md5 strings and getting mac address md5 string
	public static class MD5Helper
	{
		// Takes the string and returns an md5 string
		public static string ToMD5(string str)
		{
			MD5 md5 = MD5.Create();

			// Encoding.Default follows the machine's code page, so a path with non-ASCII
			// characters can hash differently on other machines.
			byte[] inputBytes = Encoding.Default.GetBytes(str);
			byte[] hashBytes = md5.ComputeHash(inputBytes);

			return Convert.ToBase64String(hashBytes);
		}

		// Gets all mac addressed and takes the first operational mac address and returns md5
		// If a getting error occurs it returns empty string
		public static string GetMacAddressMD5()
		{
			try
			{
				// First throws when no interface is up with a non-empty address. The catch turns
				// that into an empty string.
				string macAddress = NetworkInterface.GetAllNetworkInterfaces()
					.Where(nic => nic.OperationalStatus == OperationalStatus.Up)
					.Select(nic => nic.GetPhysicalAddress())
					.Where(mac => !string.IsNullOrEmpty(mac.ToString()))
					.First().ToString();

				return ToMD5(macAddress);
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}
	}
}
