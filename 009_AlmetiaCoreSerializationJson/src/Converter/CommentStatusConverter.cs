using Almetia.Core.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    /// <summary>
    /// Utility class to convert between <see cref="CommentStatus"/> and its integer representation (may be null).
    /// </summary>
    /// <remarks>
    /// This converter does not work on the individual <see cref="CommentStatus"/> but optional (null).
    /// </remarks>
    public static class CommentStatusConverter
    {
        /// <summary>
        /// Converts a <see cref="CommentStatus"/> to its JSON integer equivalent.
        /// </summary>
        /// <param name="status">The status to convert, or <see langword="null" /> if there is no status.</param>
        /// <returns>The integer representation of the <paramref name="status"/>, or <see langword="null" /> if either
        /// <paramref name="status"/> is <see langword="null" />, or the conversion was not successful.</returns>
        public static int? ToJson(CommentStatus? status)
        {
            // Only Open and Closed map to an integer; any other enum value, including one cast
            // from an unknown number, yields null rather than a raw code.
            return !status.HasValue
                ? null
                : status.Value switch
                {
                    CommentStatus.Open => (int)CommentStatus.Open,
                    CommentStatus.Closed => (int)CommentStatus.Closed,
                    _ => null
                };
        }

        /// <summary>
        /// Converts an integer JSON <see cref="CommentStatus"/> to its core equivalent value.
        /// </summary>
        /// <param name="code">The JSON value to convert.</param>
        /// <returns>The core value of the <paramref name="code"/>, or <see langword="null" /> if either
        /// <paramref name="code"/> is <see langword="null" />, or the value could not be converted to a
        /// <see cref="CommentStatus"/>.</returns>
        public static CommentStatus? ToCore(int? code)
        {
            // A missing code stays missing instead of falling back to a default status.
            if (!code.HasValue)
            {
                return default;
            }

            // The cast never fails, so unknown integers reach the default branch and come back as
            // null.
            switch ((CommentStatus)code.Value)
            {
                case CommentStatus.Open: return CommentStatus.Open;
                case CommentStatus.Closed: return CommentStatus.Closed;
                default: return default;
            }
        }
    }
}
