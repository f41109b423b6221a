/*
 * Maps organizations between the JSON and core models. JSON-to-core conversions carry only the ID,
 * name and creation details, so the modification fields stay unset. Core-to-JSON prefers resolved
 * user display names over the stored creator and modifier strings.
 */
using System;
using Almetia.UserManagement.Common.Serialization.Json.Model;

namespace Almetia.UserManagement.Common.Serialization.Json.Converter;

public static class OrganizationConverter
{
    /// <summary>
    /// The ID comes from the parameter; jsonOrg.OrganizationId is not read.
    /// </summary>
    public static Common.Model.Organization Convert(Guid organizationId, Organization jsonOrg)
    {
        return new Common.Model.Organization(organizationId, jsonOrg.Name, jsonOrg.CreatedAt, jsonOrg.CreatedBy);
    }

    public static Common.Model.Organization Convert(Json.Model.Organization jsonOrg)
    {
        return new Common.Model.Organization(jsonOrg.OrganizationId, jsonOrg.Name, jsonOrg.CreatedAt, jsonOrg.CreatedBy);
    }

    /// <summary>
    /// A create request has only a name, so the ID is Guid.Empty and the creation fields are null.
    /// </summary>
    public static Common.Model.Organization Convert(Json.Model.OrganizationCreateRequest jsonOrg)
    {
        return new Common.Model.Organization(Guid.Empty, jsonOrg.Name, null, null);
    }

    public static Organization Convert(Common.Model.Organization commonOrganization)
    {
        // If CreatedByUser is set with a first and last name, CreatedBy becomes those two joined
        // by a space; otherwise the stored string is kept.
        return new Organization
        {
            OrganizationId = commonOrganization.OrganizationId,
            Name = commonOrganization.Name,
            CreatedAt = commonOrganization.CreatedAt,
            CreatedBy = commonOrganization.CreatedByUser?.DisplayName ?? commonOrganization.CreatedBy,
            ModifiedBy = commonOrganization.ModifiedByUser?.DisplayName ?? commonOrganization.ModifiedBy,
            ModifiedAt = commonOrganization.ModifiedAt
        };
    }
}
