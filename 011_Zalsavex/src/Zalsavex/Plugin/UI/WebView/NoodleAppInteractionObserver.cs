using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;

namespace Zalsavex.Plugin.UI.WebView
{
    /// <summary>
    /// Follows what the user does in the panel app: every event the app sends is logged by name.
    /// </summary>
    public class NoodleAppInteractionObserver
    {
        private readonly ILogger<NoodleAppInteractionObserver> logger;
        private WebViewHost host;

        public NoodleAppInteractionObserver(ILogger<NoodleAppInteractionObserver> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Moves the observer to the given host; binding the same host again changes nothing.
        /// </summary>
        public void Bind(WebViewHost webViewHost)
        {
            if (ReferenceEquals(host, webViewHost))
            {
                return;
            }

            if (host is not null)
            {
                host.WebMessageReceived -= OnWebMessageReceived;
            }

            host = webViewHost;
            host.WebMessageReceived += OnWebMessageReceived;
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            object message = WebViewHost.ConvertWebMessage(e);
            string eventName = message is System.Collections.Generic.IDictionary<string, object> values
                && values.TryGetValue("EventName", out var name) ? name as string : null;
            logger.LogTrace("Panel event {EventName}.", eventName);
        }
    }
}
