/*
 * Maps an organization DTO to the domain type, passing null through and replacing a null name with
 * an empty string.
 */
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

internal static class OrganizationDtoConverter
{
    public static DomainOrganization? ToDomain(OrganizationDto? dto)
    {
        if (dto == null)
        {
            return null;
        }

        return new DomainOrganization
        {
            OrganizationId = dto.OrganizationId,
            Name = dto.Name ?? string.Empty
        };
    }
}
