using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Extensions;

public static class DomainProjectExtensions
{
    /// <summary>
    /// A missing project counts as disconnected, so callers may test a project before its null
    /// check; so does the placeholder with neither a numeric id nor a Guid.
    /// </summary>
    public static bool IsDisconnected(this DomainProject? project) =>
        project is null
        || (project.ProjectId == Constants.DisconnectedProjectId && (project.ProjectGuid is null || project.ProjectGuid == Guid.Empty));
}
