/*
 * Failure in a comment operation, with a message and optionally the exception that caused it.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class CommentOperationException : Exception
    {
        public CommentOperationException(string message) : base(message)
        {
        }

        public CommentOperationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
