using Zalsavex.Plugin.Core.Enums;

namespace Zalsavex.Plugin.Core.Messaging
{
    /// <summary>
    /// A message that asks the web view of the given app to open its developer tools.
    /// </summary>
    public class OpenWebViewDevToolsMessage
    {
        public UIWebApp App { get; }

        public OpenWebViewDevToolsMessage(UIWebApp app)
        {
            App = app;
        }
    }
}
