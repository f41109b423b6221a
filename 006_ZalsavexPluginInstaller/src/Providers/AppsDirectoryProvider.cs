using Zalsavex.Plugin.Installer.Common;
using Zalsavex.Plugin.Installer.Common.AppsManager;
using System.IO;

namespace Zalsavex.Plugin.Installer.Providers
{
	/// <summary>
	/// The current version is the folder that apps.json records (MoveApps writes it). Before the
	/// first move it is the payload Velopack unpacked, installPath\current\apps.
	/// </summary>
	public class AppsDirectoryProvider : IAppsDirectoryProvider
	{
		public string GetAppsRoot()
		{
			return CommonPaths.AppsRoot;
		}

		public string GetCurrentVersion()
		{
			string? currentAppsPath = AppsManagerConfiguration.GetCurrentAppsPath(GetAppsRoot());
			return string.IsNullOrEmpty(currentAppsPath)
				? Path.Combine(CommonPaths.InstallationPath, "current", "apps")
				: currentAppsPath;
		}
	}
}
