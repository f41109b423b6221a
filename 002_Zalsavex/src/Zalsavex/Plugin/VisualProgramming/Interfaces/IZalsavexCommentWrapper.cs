/*
 * Exposes a comment's text alongside the inherited object id and metadata.
 */
using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A comment.
    /// </summary>
    public interface IZalsavexCommentWrapper : IZalsavexKnownObjectWrapper
    {
        string Content { get; }
    }
}
