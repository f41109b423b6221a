using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Contains information about where a comment exists:
/// boards, or asset instances
/// </summary>
public class CommentSources
{
    /// <summary>
    /// Boards that a comment was added to
    /// </summary>
    public HashSet<Guid> Boards { get; }

    /// <summary>
    /// Asset instances that a comment was added to
    /// </summary>
    public HashSet<Guid> AssetInstances { get; } = new();

    /// <summary>
    /// Whether this CommentSources instance is empty from not having
    /// any boards or asset instances assigned.
    /// </summary>
    public bool IsEmpty => Boards.Count == 0 && AssetInstances.Count == 0;
    
    /// <summary>
    /// Creates a new instance of CommentSources
    /// </summary>
    /// <param name="boards">Boards that the comment was added to.</param>
    public CommentSources(IEnumerable<Guid> boards)
    {
        // Copying into a new set drops duplicate board IDs and detaches the set from the caller's
        // sequence.
        Boards = new HashSet<Guid>(boards);
    }
    
    /// <summary>
    /// Creates a new instance of CommentSources
    /// </summary>
    /// <param name="boards">Boards that the comment was added to.</param>
    /// <param name="assetInstances">Asset instances that the comment was added to.</param>
    public CommentSources(IEnumerable<Guid> boards, IEnumerable<Guid> assetInstances)
    {
        // A null sequence for either argument makes the HashSet constructor throw
        // ArgumentNullException.
        Boards = new HashSet<Guid>(boards);
        AssetInstances = new HashSet<Guid>(assetInstances);
    }
}
