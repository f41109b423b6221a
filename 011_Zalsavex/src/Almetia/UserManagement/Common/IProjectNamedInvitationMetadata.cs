namespace Almetia.UserManagement.Common;

/// <summary>
/// Invitation metadata that names a project, in the domain model and in the JSON model alike, so
/// ProjectName can be read without matching on each metadata type.
/// </summary>
public interface IProjectNamedInvitationMetadata
{
    string ProjectName { get; }
}
