/*
 * Failure for an oversized request, carrying only a message.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class RequestSizeLimitException : Exception
    {
        public RequestSizeLimitException(string message) : base(message)
        {
        }
    }
}
