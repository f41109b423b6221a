/*
 * Plain Exception subclass whose only constructor takes a message and an inner exception.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class PublishMetadataHttpException: Exception
{
    public PublishMetadataHttpException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
