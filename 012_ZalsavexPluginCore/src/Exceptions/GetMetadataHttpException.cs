/*
 * Metadata retrieval failure that always wraps the exception that caused it.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class GetMetadataHttpException : Exception
    {
        public GetMetadataHttpException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
