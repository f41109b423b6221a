/*
 * Exception for failed comment operations, derived directly from Exception, which can optionally
 * wrap an underlying cause as its inner exception.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class CommentOperationException: Exception
    {
        public CommentOperationException(string message) : base(message)
        {
        }

        public CommentOperationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
