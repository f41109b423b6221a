using System;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Comments;

/// <summary>
/// Event arguments used when a comment is changed in the collection.
/// </summary>
public class CommentChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the type of change that occurred.
    /// </summary>
    public DomainChangeType ChangeType { get; }

    /// <summary>
    /// Gets the comment that changed.
    /// </summary>
    public PluginComment Comment { get; }
    
    /// <summary>
    /// Gets the reply that changed, if any.
    /// </summary>
    public DomainComment Reply { get;}
    
    /// <summary>
    /// Initializes a new instance of the CommentChangedEventArgs class with the specified change type and comment.
    /// </summary>
    /// <param name="changeType">The type of change that occurred.</param>
    /// <param name="comment">The comment that changed.</param>
    /// <param name="reply">The reply that changed, if any.</param>
    public CommentChangedEventArgs(DomainChangeType changeType, PluginComment comment, DomainComment reply = null)
    {
        // Reply stays null for root-level changes, so handlers tell thread changes from reply
        // changes by checking it.
        ChangeType = changeType;
        Comment = comment;
        Reply = reply;
    }
}
