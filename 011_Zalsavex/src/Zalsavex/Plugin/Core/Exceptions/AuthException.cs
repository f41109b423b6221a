/*
 * ApplicationException subtype carrying a message and, optionally, the exception that caused it.
 */
#nullable enable
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class AuthException : ApplicationException
{
    public AuthException(string message) : base(message)
    {}

    public AuthException(string message, Exception ex) : base(message, ex)
    {}
}
