using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A 3D point.
    /// </summary>
    public interface IZalsavexPointWrapper
    {
        double X { get; }

        double Y { get; }

        double Z { get; }
    }
}
