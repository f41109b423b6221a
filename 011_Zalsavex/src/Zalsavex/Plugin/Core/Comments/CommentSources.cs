/*
 * Holds the board and asset-instance ids a comment comes from, copied into sets so duplicates
 * collapse; IsEmpty is true only when both sets are empty.
 */
namespace Zalsavex.Plugin.Core.Comments
{
    public class CommentSources(IEnumerable<Guid> boards, IEnumerable<Guid> assetInstances)
    {
        public CommentSources(IEnumerable<Guid> boards) : this(boards, new HashSet<Guid>()) { }

        public HashSet<Guid> Boards { get; } = new HashSet<Guid>(boards);
        public HashSet<Guid> AssetInstances { get; } = new HashSet<Guid>(assetInstances);
        public bool IsEmpty => Boards.Count == 0 && AssetInstances.Count == 0;
    }
}
