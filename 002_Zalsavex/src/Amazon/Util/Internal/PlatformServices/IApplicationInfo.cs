/*
 * Read-only strings for the application's title, version name, version code and package name; the
 * interface sets no format for the version values.
 */
namespace Amazon.Util.Internal.PlatformServices
{
    public interface IApplicationInfo
    {
        string AppTitle
        {
            get;
        }

        string AppVersionName
        {
            get;
        }

        string AppVersionCode
        {
            get;
        }

        string PackageName
        {
            get;
        }
    }
}
