/*
 * Authentication failure, derived from ApplicationException, optionally wrapping an underlying
 * exception.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class AuthException : ApplicationException
    {
        public AuthException(string message) : base(message) { }

        public AuthException(string message, Exception ex) : base(message, ex) { }
    }
}
