/*
 * Carries an organization's id, name and audit fields; it inherits no wrapper, so it declares its
 * own timestamps and authors.
 */
using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// An organization.
    /// </summary>
    public interface IZalsavexOrganizationWrapper
    {
        Guid Id { get; }

        string? Name { get; }

        DateTime? CreatedTimestamp { get; }

        DateTime? ModifiedTimestamp { get; }

        string? CreatedBy { get; }

        string? ModifiedBy { get; }
    }
}
