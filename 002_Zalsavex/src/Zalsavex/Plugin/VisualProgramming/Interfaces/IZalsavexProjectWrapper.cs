/*
 * Identifies a project by a numeric id rather than a Guid and carries its units, optional counts
 * and audit fields; it extends no other wrapper.
 */
using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A project; the counts are null when absent.
    /// </summary>
    public interface IZalsavexProjectWrapper
    {
        long Id { get; }

        string Name { get; }

        string Units { get; }

        int? NumBoards { get; }

        int? NumAssets { get; }

        int? NumUsers { get; }

        DateTime? CreatedTimestamp { get; }

        DateTime? ModifiedTimestamp { get; }

        string? CreatedBy { get; }

        string? ModifiedBy { get; }
    }
}
