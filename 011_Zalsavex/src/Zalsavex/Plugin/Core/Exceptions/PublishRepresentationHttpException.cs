/*
 * Exception whose only constructor requires a message and an inner exception.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class PublishRepresentationHttpException : Exception
{
    public PublishRepresentationHttpException(string message, Exception innerException) : base(message, innerException){ }
}
