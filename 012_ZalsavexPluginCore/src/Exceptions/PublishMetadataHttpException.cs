/*
 * Metadata publishing failure that always wraps the exception that caused it.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class PublishMetadataHttpException : Exception
    {
        public PublishMetadataHttpException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
