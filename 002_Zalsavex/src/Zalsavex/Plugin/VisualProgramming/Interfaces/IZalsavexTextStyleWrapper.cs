/*
 * Groups a run's alignment, size and colour, with the colour exposed through its own wrapper of
 * byte channels.
 */
using System;
using Zalsavex.Plugin.VisualProgramming.Enums;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A text style run.
    /// </summary>
    public interface IZalsavexTextStyleWrapper
    {
        TextAlignment Alignment { get; }

        double Size { get; }

        IZalsavexStyleColorWrapper Color { get; }
    }
}
