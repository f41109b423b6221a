using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A frame and the ids of the objects it contains.
    /// </summary>
    public interface IZalsavexFrameWrapper : IZalsavexKnownObjectWrapper
    {
        string Name { get; }

        double Height { get; }

        double Width { get; }

        Guid? ParentObjectId { get; }

        List<Guid?>? ChildObjectGuids { get; }
    }
}
