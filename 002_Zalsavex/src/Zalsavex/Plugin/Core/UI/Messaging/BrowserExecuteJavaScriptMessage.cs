/*
 * Immutable message that carries a script string from a sender to whoever handles it.
 */
namespace Zalsavex.Plugin.Core.Messaging
{
    public class BrowserExecuteJavaScriptMessage
    {
        public string Script { get; }

        public BrowserExecuteJavaScriptMessage(string script)
        {
            Script = script;
        }
    }
}
