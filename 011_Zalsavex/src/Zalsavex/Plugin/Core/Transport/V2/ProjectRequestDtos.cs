namespace Zalsavex.Plugin.Core.Transport.V2;

/// <summary>
/// The body of POST /v1/projects (Zalsavex 2.0).
/// </summary>
public sealed class ProjectCreateRequestDto
{
    public string ProjectName { get; set; } = string.Empty;

    public Guid? OrganizationId { get; set; }

    public Guid? DefaultBoardId { get; set; }
}

/// <summary>
/// The body of POST /v1/projects/{id}/copy (Zalsavex 2.0); a null changeset copies the latest
/// state.
/// </summary>
public sealed class ProjectCopyRequestDto
{
    public string ProjectName { get; set; } = string.Empty;

    public Guid? OrganizationId { get; set; }

    public Guid? ChangesetId { get; set; }
}

/// <summary>
/// The body of POST /v1/projects/{id}/boards (Zalsavex 2.0).
/// </summary>
public sealed class BoardCreateRequestDto
{
    public string Name { get; set; } = string.Empty;

    public Guid AlmetiaObjectId { get; set; }
}
