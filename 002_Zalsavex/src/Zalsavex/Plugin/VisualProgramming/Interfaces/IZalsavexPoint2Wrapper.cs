using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A 2D point.
    /// </summary>
    public interface IZalsavexPoint2Wrapper
    {
        double X { get; }

        double Y { get; }
    }
}
