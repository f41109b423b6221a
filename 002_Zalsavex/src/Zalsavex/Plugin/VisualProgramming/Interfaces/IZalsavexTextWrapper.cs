using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A text object with its style runs.
    /// </summary>
    public interface IZalsavexTextWrapper : IZalsavexKnownObjectWrapper
    {
        List<IZalsavexTextStyleWrapper> TextStyles { get; }

        double Width { get; }

        Guid? ParentObjectId { get; }

        string Content { get; }
    }
}
