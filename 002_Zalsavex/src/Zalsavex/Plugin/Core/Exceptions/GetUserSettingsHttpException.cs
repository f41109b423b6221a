/*
 * Exception subclass whose sole constructor requires both a message and an inner exception.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class GetUserSettingsHttpException : Exception
{
    public GetUserSettingsHttpException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
