/*
 * Exception that wraps an inner exception; both it and a message are required.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class GetMetadataHttpException : Exception
{
    public GetMetadataHttpException(string message, Exception innerException) : base(message, innerException){ }
}
