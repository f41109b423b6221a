/*
 * JSON record of one apps version: its version string and the directory path where it lives.
 */
namespace Zalsavex.Plugin.Installer.Common.AppsManager.Json
{
    public class AppsVersion
    {
        public string Version { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;

        #region Static Fields

        public static readonly AppsVersion Empty = new AppsVersion();

        #endregion
    }
}
