using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A workspace object that carries an object id.
    /// </summary>
    public interface IZalsavexKnownObjectWrapper : IZalsavexObjectWrapper
    {
        Guid ObjectId { get; }
    }
}
