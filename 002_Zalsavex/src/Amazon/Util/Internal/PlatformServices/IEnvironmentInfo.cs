/*
 * A read-only platform name, plus read-only platform and framework user-agent strings.
 */
namespace Amazon.Util.Internal.PlatformServices
{
    public interface IEnvironmentInfo
    {
        string Platform
        {
            get;
        }

        string PlatformUserAgent
        {
            get;
        }

        string FrameworkUserAgent
        {
            get;
        }
    }
}
