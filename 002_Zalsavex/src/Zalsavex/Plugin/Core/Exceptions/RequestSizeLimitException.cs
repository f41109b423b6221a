/*
 * Message-only exception with no constructor that accepts an inner exception.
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
