using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A colour with byte RGB channels and an optional alpha.
    /// </summary>
    public interface IZalsavexStyleColorWrapper
    {
        byte R { get; }

        byte G { get; }

        byte B { get; }

        double? A { get; }
    }
}
