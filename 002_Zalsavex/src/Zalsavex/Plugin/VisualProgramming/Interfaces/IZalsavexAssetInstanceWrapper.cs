using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A placed instance of an asset.
    /// </summary>
    public interface IZalsavexAssetInstanceWrapper : IZalsavexKnownObjectWrapper
    {
        string Name { get; }
    }
}
