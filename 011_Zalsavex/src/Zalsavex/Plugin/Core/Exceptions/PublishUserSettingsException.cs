/*
 * Exception type whose single constructor takes a message and the inner exception.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class PublishUserSettingsException : Exception
{
    public PublishUserSettingsException(string message, Exception innerException) : base(message, innerException){ }
}
