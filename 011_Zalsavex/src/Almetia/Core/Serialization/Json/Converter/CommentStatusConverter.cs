/*
 * Maps CommentStatus to fixed integer codes and back: Open is 0 and Resolved is 1. Null or any
 * other value maps to null.
 */
using System;
using Almetia.Core.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class CommentStatusConverter
    {
        public static int? ToJson(CommentStatus? status)
        {
            return status.HasValue ? status.Value switch
            {
                CommentStatus.Open => 0,
                CommentStatus.Resolved => 1,
                _ => null
            } : null;
        }

        public static CommentStatus? ToCore(int? code)
        {
            // An unknown code yields null rather than an error, e.g. ToCore(2) returns null.
            return code.HasValue ? code switch
            {
                0 => CommentStatus.Open,
                1 => CommentStatus.Resolved,
                _ => null
            } : null;
        }
    }
}
