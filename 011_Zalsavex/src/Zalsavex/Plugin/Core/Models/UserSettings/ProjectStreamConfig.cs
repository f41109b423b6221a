/*
 * Copies a DomainProject's ids, name and organization together with a board id, and turns them
 * back into a DomainProject without the board. Equality covers all five fields, while the hash
 * uses only three of them, so equal configs still hash alike.
 */
using System;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Models.UserSettings;

/// <summary>
/// The project and board a document last streamed to, remembered per document in the user
/// settings.
/// </summary>
public sealed class ProjectStreamConfig : IEquatable<ProjectStreamConfig>
{
    public long ProjectId { get; set; }

    public Guid? ProjectGuid { get; set; }

    public string? ProjectName { get; set; }

    public Guid? OrganizationId { get; set; }

    public Guid BoardId { get; set; }

    /// <summary>
    /// Leaves ProjectId at 0, ProjectName null and BoardId Guid.Empty until they are set.
    /// </summary>
    public ProjectStreamConfig()
    {
    }

    public ProjectStreamConfig(DomainProject project, Guid boardId)
    {
        project.ThrowIfNull(nameof(project));
        ProjectId = project.ProjectId;
        ProjectGuid = project.ProjectGuid;
        ProjectName = project.ProjectName;
        OrganizationId = project.OrganizationId;
        BoardId = boardId;
    }

    /// <summary>
    /// A null ProjectName becomes empty, because DomainProject keeps a non-null name.
    /// </summary>
    public DomainProject ToDomainProject()
    {
        return new DomainProject
        {
            ProjectId = ProjectId,
            ProjectGuid = ProjectGuid,
            ProjectName = ProjectName ?? string.Empty,
            OrganizationId = OrganizationId,
        };
    }

    /// <summary>
    /// This is stricter than DomainProject equality: a changed name or board makes two configs
    /// differ.
    /// </summary>
    public bool Equals(ProjectStreamConfig? other) =>
        other is not null
        && ProjectId == other.ProjectId
        && ProjectGuid == other.ProjectGuid
        && ProjectName == other.ProjectName
        && OrganizationId == other.OrganizationId
        && BoardId == other.BoardId;

    public override bool Equals(object? obj) => Equals(obj as ProjectStreamConfig);

    public override int GetHashCode() => HashCode.Combine(ProjectId, ProjectGuid, BoardId);
}
