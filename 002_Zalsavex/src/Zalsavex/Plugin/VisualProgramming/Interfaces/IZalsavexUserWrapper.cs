/*
 * Identifies a user by Guid, with a required display name and email; any of the three name parts
 * may be null.
 */
using System;

namespace Zalsavex.Plugin.VisualProgramming.Interfaces
{
    /// <summary>
    /// A workspace user.
    /// </summary>
    public interface IZalsavexUserWrapper
    {
        Guid Id { get; }

        string DisplayName { get; }

        string Email { get; }

        string? FirstName { get; }

        string? MiddleName { get; }

        string? LastName { get; }
    }
}
