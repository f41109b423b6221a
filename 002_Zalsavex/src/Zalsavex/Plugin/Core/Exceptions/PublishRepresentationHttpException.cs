/*
 * Exception subclass with one constructor, which requires a message together with an inner
 * exception.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class PublishRepresentationHttpException : Exception
{
    public PublishRepresentationHttpException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
