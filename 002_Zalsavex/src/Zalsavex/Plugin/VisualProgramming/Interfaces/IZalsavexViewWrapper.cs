/*
 * Holds a view's name and transformation matrix, plus a target point that may be null.
 */
using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A saved view.
    /// </summary>
    public interface IZalsavexViewWrapper : IZalsavexKnownObjectWrapper
    {
        IZalsavexPointWrapper? Target { get; }

        double[] TransformationMatrix { get; }

        string Name { get; }
    }
}
