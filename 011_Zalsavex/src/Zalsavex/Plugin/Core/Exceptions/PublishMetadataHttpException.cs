/*
 * Exception wrapping an inner exception together with a required message.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class PublishMetadataHttpException : Exception
{
    public PublishMetadataHttpException(string message, Exception innerException) : base(message, innerException){ }
}
