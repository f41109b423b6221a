using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A mesh, without its geometry.
    /// </summary>
    public interface IZalsavexMeshWrapper : IZalsavexKnownObjectWrapper
    {
        Guid? ParentObjectId { get; }

        int FacesCount { get; }
    }
}
