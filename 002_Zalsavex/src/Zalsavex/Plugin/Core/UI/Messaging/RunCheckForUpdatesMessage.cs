namespace Zalsavex.Plugin.Core.Messaging
{
    /// <summary>
    /// A message that gets sent when Zalsavex need to check for updates asap.
    /// </summary>
    public class RunCheckForUpdatesMessage
    {
    }
}
