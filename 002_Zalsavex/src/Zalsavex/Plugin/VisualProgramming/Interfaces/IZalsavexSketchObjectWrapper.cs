using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A sketch of any 2D geometry type.
    /// </summary>
    public interface IZalsavexSketchObjectWrapper : IZalsavexKnownObjectWrapper
    {
        Guid? ParentObjectId { get; }

        double[] TransformationMatrix { get; }

        double[] SketchTransform { get; }

        List<IZalsavexPoint2Wrapper> Points { get; }
    }
}
