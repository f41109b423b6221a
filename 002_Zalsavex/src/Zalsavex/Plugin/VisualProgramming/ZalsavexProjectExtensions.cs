using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Wrappers;

namespace Zalsavex.Plugin.VisualProgramming
{
    /// <summary>
    /// Joins the project parameter, which wraps the workspace project, to the core's transport, which takes and
    /// returns domain projects.
    /// </summary>
    public static class ZalsavexProjectExtensions
    {
        public static DomainProject ToDomainProject(this ZalsavexProject project) =>
            ProjectConverter.ToDomain(((ZalsavexProjectWrapper)project.ZalsavexProjectImpl).Project)!;

        public static Project ToAlmetiaProject(this DomainProject project) => new()
        {
            ProjectId = project.ProjectId,
            ProjectGuid = project.ProjectGuid ?? System.Guid.Empty,
            ProjectName = project.ProjectName,
            OrganizationId = project.OrganizationId,
            CreatedBy = project.CreatedBy,
            ModifiedBy = project.ModifiedBy,
        };
    }
}
