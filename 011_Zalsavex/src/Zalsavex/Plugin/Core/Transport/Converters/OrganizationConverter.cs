using Zalsavex.AccountManagement.Common.Model;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.Converters;

public static class OrganizationConverter
{
    /// <summary>
    /// Null in gives null out; a missing name becomes empty.
    /// </summary>
    public static DomainOrganization? ToDomain(Organization? organization)
    {
        if (organization is null)
        {
            return null;
        }

        return new DomainOrganization
        {
            OrganizationId = organization.OrganizationId,
            Name = organization.Name ?? string.Empty
        };
    }

    /// <summary>
    /// Null in gives null out; only the id and name travel.
    /// </summary>
    public static Organization? ToAlmetia(DomainOrganization? organization)
    {
        if (organization is null)
        {
            return null;
        }

        return new Organization(organization.OrganizationId, organization.Name, null, null);
    }
}
