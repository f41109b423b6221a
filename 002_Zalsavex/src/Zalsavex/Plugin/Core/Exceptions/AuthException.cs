/*
 * Authentication failure derived from ApplicationException, with a message-only constructor and
 * one that also takes an inner exception.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class AuthException : ApplicationException
    {
        public AuthException(string message) : base(message)
        {
        }

        public AuthException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
