using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A static (file) asset and its display category.
    /// </summary>
    public interface IZalsavexStaticAssetWrapper : IZalsavexKnownObjectWrapper
    {
        string Name { get; }

        string Category { get; }
    }
}
