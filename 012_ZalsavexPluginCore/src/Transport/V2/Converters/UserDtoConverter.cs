/*
 * Maps a user DTO to the domain user, defaulting a null email to empty and taking DisplayName,
 * then CustomDisplayName, then an empty string as the display name.
 */
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

internal static class UserDtoConverter
{
    public static DomainUser? ToDomain(UserDto? dto)
    {
        if (dto == null)
        {
            return null;
        }

        var user = new DomainUser(dto.UserGuid, dto.Email ?? string.Empty);
        user.DisplayName = dto.DisplayName ?? dto.CustomDisplayName ?? string.Empty;
        return user;
    }
}
