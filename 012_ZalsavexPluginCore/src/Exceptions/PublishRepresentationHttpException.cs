/*
 * Representation publishing failure that always wraps the exception that caused it, with a
 * message.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class PublishRepresentationHttpException : Exception
    {
        public PublishRepresentationHttpException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
