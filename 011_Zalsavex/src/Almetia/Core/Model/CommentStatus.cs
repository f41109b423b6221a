/*
 * Marks a comment as Open, the zero default, or Resolved.
 */
namespace Almetia.Core.Model
{
    public enum CommentStatus
    {
        Open,
        Resolved
    }
}
