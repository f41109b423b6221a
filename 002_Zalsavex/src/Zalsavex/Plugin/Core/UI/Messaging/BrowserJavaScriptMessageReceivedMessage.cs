/*
 * Immutable message that wraps an arbitrary received object for subscribers.
 */
namespace Zalsavex.Plugin.Core.Messaging
{
    public class BrowserJavaScriptMessageReceivedMessage
    {
        public object Message { get; }

        public BrowserJavaScriptMessageReceivedMessage(object message)
        {
            Message = message;
        }
    }
}
