/*
 * Settings scope, None, Local or Roaming, with implicit values 0 to 2.
 */
namespace Amazon.Util.Internal.PlatformServices
{
    public enum ApplicationSettingsMode
    {
        None,
        Local,
        Roaming
    };
}
