using Zalsavex.Plugin.Core.Models.Domain;
using JsonProject = Almetia.Core.Serialization.Json.Model.Project;
using ModelProject = Almetia.Core.Model.Project;

namespace Zalsavex.Plugin.Core.Transport.Converters;

public static class ProjectConverter
{
    /// <summary>
    /// Null in gives null out.
    /// </summary>
    public static DomainProject? ToDomain(ModelProject? project)
    {
        if (project is null)
        {
            return null;
        }

        return new DomainProject
        {
            ProjectId = project.ProjectId,
            ProjectGuid = project.ProjectGuid == Guid.Empty ? null : project.ProjectGuid,
            ProjectName = project.ProjectName ?? string.Empty,
            OrganizationId = project.OrganizationId,
            CreatedBy = project.CreatedByUser?.DisplayName ?? project.CreatedBy,
            ModifiedBy = project.ModifiedBy
        };
    }

    /// <summary>
    /// The project as the REST API returns it; null in gives null out.
    /// </summary>
    public static DomainProject? ToDomain(JsonProject? project)
    {
        if (project is null)
        {
            return null;
        }

        return new DomainProject
        {
            ProjectId = project.ProjectId,
            ProjectGuid = project.ProjectGuid,
            ProjectName = project.ProjectName ?? string.Empty,
            OrganizationId = project.OrganizationId,
            CreatedBy = project.CreatedBy,
            ModifiedBy = project.ModifiedBy
        };
    }
}
