/*
 * Maps a V2 user DTO to a domain user, returning null for a null DTO.
 */
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Model;
using V1 = Zalsavex.Api.V1;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

/// <summary>
/// Converts between domain user objects and V2 user DTOs.
/// </summary>
internal static class UserDtoConverter
{
    public static DomainUser? ToDomain(UserDto? dto)
    {
        if (dto == null)
        {
            return null;
        }

        // Email falls back to empty. DisplayName tries DisplayName, then CustomDisplayName, then
        // empty: null and "Site lead" give "Site lead".
        return new DomainUser(dto.UserGuid, dto.Email ?? string.Empty)
        {
            DisplayName = dto.DisplayName ?? dto.CustomDisplayName ?? string.Empty
        };
    }
}
