/*
 * Plain Exception subclass whose only constructor takes a message and an inner exception.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class GetMetadataHttpException: Exception
{
    public GetMetadataHttpException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
