using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Serialization.Json;
using Zalsavex.Plugin.Core.Models.Domain;
using JsonOrganization = Zalsavex.AccountManagement.Common.Serialization.Json.Model.Organization;
using JsonProject = Almetia.Core.Serialization.Json.Model.Project;
using JsonUser = Almetia.UserManagement.Common.Serialization.Json.Model.User;

namespace Zalsavex.Plugin.Core.Serialization.Json.Converter;

/// <summary>
/// Writes domain users, organizations and projects as the JSON models the web apps read, ready to
/// be put into a script call.
/// </summary>
public static class DomainToJsonConverter
{
    private const string NoProjectWireId = "0";

    /// <summary>
    /// A missing user is written as the literal null.
    /// </summary>
    public static string SerializeUser(DomainUser? user)
    {
        return AlmetiaJsonSerializer.Serialize(ToJson(user));
    }

    public static string SerializeUsers(IEnumerable<DomainUser> users)
    {
        return AlmetiaJsonSerializer.Serialize(users.Select(ToJson).ToList());
    }

    public static string SerializeOrganizations(IEnumerable<DomainOrganization> organizations)
    {
        return AlmetiaJsonSerializer.Serialize(organizations
            .Select(o => new JsonOrganization { OrganizationId = o.OrganizationId, Name = o.Name })
            .ToList());
    }

    /// <summary>
    /// The project list of the panel. The project's wire id goes into both id fields the panel
    /// may read, so it finds the same id that <see cref="GetWireProjectId"/> sends.
    /// </summary>
    public static string SerializePluginProjects(IEnumerable<DomainProject> projects, bool isZalsavex2)
    {
        return AlmetiaJsonSerializer.Serialize(projects
            .Select(p => new JsonProject
            {
                ProjectId = p.ProjectId,
                ProjectGuid = isZalsavex2 ? p.ProjectGuid : null,
                OrganizationId = p.OrganizationId,
                ProjectName = p.ProjectName,
                CreatedBy = p.CreatedBy,
                ModifiedBy = p.ModifiedBy
            })
            .ToList());
    }

    /// <summary>
    /// The id the panel knows a project by: its Guid on the Zalsavex 2 backend, its numeric id
    /// otherwise; "0" stands for no project.
    /// </summary>
    public static string GetWireProjectId(DomainProject? project, bool isZalsavex2)
    {
        if (project is null)
        {
            return NoProjectWireId;
        }

        if (isZalsavex2)
        {
            return project.ProjectGuid is { } guid && guid != Guid.Empty ? guid.ToString() : NoProjectWireId;
        }

        return project.ProjectId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static JsonUser? ToJson(DomainUser? user)
    {
        if (user is null)
        {
            return null;
        }

        return new JsonUser
        {
            UserGuid = user.UserId,
            Email = user.Email,
            DisplayName = user.DisplayName ?? user.FullName ?? user.Email
        };
    }
}
