using Almetia.UserManagement.Common.Model;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.Converters;

public static class UserConverter
{
    /// <summary>
    /// Null in gives null out. The display name is kept as computed by the wire user.
    /// </summary>
    public static DomainUser? ToDomain(User? almetiaUser)
    {
        if (almetiaUser is null)
        {
            return null;
        }

        var fullName = string.Join(" ", new[] { almetiaUser.FirstName, almetiaUser.LastName }
            .Where(n => !string.IsNullOrWhiteSpace(n)));

        return new DomainUser(almetiaUser.UserGuid, almetiaUser.Email)
        {
            DisplayName = almetiaUser.DisplayName,
            FullName = fullName.Length > 0 ? fullName : null
        };
    }

    /// <summary>
    /// Null in gives null out. The domain display name becomes the custom display name, so the
    /// wire user shows the same name.
    /// </summary>
    public static User? ToAlmetia(DomainUser? domainUser)
    {
        if (domainUser is null)
        {
            return null;
        }

        return new User(domainUser.UserId, domainUser.Email)
        {
            CustomDisplayName = domainUser.DisplayName
        };
    }
}
