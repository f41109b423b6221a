/*
 * Exception requiring both a message and the inner exception it wraps.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class GetUserSettingsHttpException : Exception
{
    public GetUserSettingsHttpException(string message, Exception innerException) : base(message, innerException){ }
}
