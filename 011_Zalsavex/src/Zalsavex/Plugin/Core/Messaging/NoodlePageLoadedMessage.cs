namespace Zalsavex.Plugin.Core.Messaging
{
    /// <summary>
    /// A message that gets sent when the panel's web page has loaded.
    /// </summary>
    public class NoodlePageLoadedMessage
    {
    }
}
