namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A project. ProjectId is the numeric id of the REST API, ProjectGuid the id of the newer backend;
/// a project with neither is the disconnected placeholder.
/// </summary>
public class DomainProject
{
    public long ProjectId { get; set; }

    public Guid? ProjectGuid { get; set; }

    public string ProjectName { get; set; } = string.Empty;

    public Guid? OrganizationId { get; set; }

    public string? CreatedBy { get; set; }

    public string? ModifiedBy { get; set; }

    /// <summary>
    /// Projects are equal by ProjectId, so a copy that carries only the id finds the full project;
    /// projects without a numeric id are equal by ProjectGuid.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not DomainProject other)
        {
            return false;
        }

        if (ProjectId == 0 && other.ProjectId == 0)
        {
            return ProjectGuid == other.ProjectGuid;
        }

        return ProjectId == other.ProjectId;
    }

    public override int GetHashCode() => ProjectId.GetHashCode();

    public override string ToString() => $"{ProjectName} ({(ProjectId != 0 ? ProjectId : ProjectGuid)})";
}
