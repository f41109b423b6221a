using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A 3D model asset.
    /// </summary>
    public interface IZalsavexThreeDAssetWrapper : IZalsavexKnownObjectWrapper
    {
        string Name { get; }
    }
}
