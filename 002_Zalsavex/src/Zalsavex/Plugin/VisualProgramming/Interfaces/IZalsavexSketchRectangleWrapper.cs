/*
 * Adds the rectangle's two side lengths to the inherited sketch points and transforms.
 */
using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A rectangle sketch.
    /// </summary>
    public interface IZalsavexSketchRectangleWrapper : IZalsavexSketchObjectWrapper
    {
        double Length { get; }

        double Width { get; }
    }
}
