using System;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Represents a comment display backend (in 3D or sheets).
/// Each source owns its own visibility toggle and RDF comment editor lifecycle.
/// </summary>
public interface ICommentsVisibilitySource
{
    /// <summary>
    /// Current toggle states of this source; the two events report changes to them.
    /// </summary>
    bool ShowCommentsOnViews { get; }

    bool ShowResolvedComments { get; }

    event EventHandler<bool> VisibilityChanged;

    event EventHandler<bool> ShowResolvedCommentsChanged;

    /// <summary>
    /// Ensures comments are visible from this source, then invokes the continuation.
    /// </summary>
    void EnsureCommentsVisible(Action continuation);
}
