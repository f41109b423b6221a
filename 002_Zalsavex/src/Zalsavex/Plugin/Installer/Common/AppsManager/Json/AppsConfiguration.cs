/*
 * JSON shape of apps.json: a move-request flag plus the current apps version.
 */
namespace Zalsavex.Plugin.Installer.Common.AppsManager.Json
{
    public class AppsConfiguration
    {
        public bool IsMoveAppsRequested { get; set; }
        public AppsVersion Current { get; set; } = AppsVersion.Empty;
    }
}
