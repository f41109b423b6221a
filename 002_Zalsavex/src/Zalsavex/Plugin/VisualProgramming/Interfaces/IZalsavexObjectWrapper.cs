using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// Creation and modification metadata common to all workspace objects.
    /// </summary>
    public interface IZalsavexObjectWrapper
    {
        string? CreatedBy { get; }

        DateTime? CreatedTimestamp { get; }

        DateTime? ModifiedTimestamp { get; }

        Dictionary<string, string>? Properties { get; }

        string? ModifiedByUser { get; }
    }
}
