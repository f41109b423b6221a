/*
 * Adds only a display name to the inherited object id and metadata.
 */
using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A board.
    /// </summary>
    public interface IZalsavexBoardWrapper : IZalsavexKnownObjectWrapper
    {
        string Name { get; }
    }
}
