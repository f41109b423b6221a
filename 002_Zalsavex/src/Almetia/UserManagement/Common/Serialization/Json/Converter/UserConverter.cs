/*
 * Maps users between the core and JSON models: outgoing users carry the computed display name, and
 * incoming ones get a trimmed, lowercased e-mail.
 */
using Almetia.UserManagement.Common.Model;
using Almetia.UserManagement.Common.Serialization.Json.Model;

namespace Almetia.UserManagement.Common.Serialization.Json.Converter;

public static class UserConverter
{
    /// <summary>
    /// Also fills subclasses such as OrganizationUser, whose extra fields are left at their
    /// defaults.
    /// </summary>
    public static T Convert<T>(Common.Model.User coreModelUser) where T : Json.Model.User, new()
    {
        return new T()
        {
            UserGuid = coreModelUser.UserGuid,
            Email = coreModelUser.Email,
            DisplayName = coreModelUser.DisplayName,
            FirstName = coreModelUser.FirstName,
            LastName = coreModelUser.LastName,
        };
    }

    public static Json.Model.User Convert(Common.Model.User coreModelUser)
    {
        return Convert<Json.Model.User>(coreModelUser);
    }

    public static Common.Model.User Convert(Json.Model.User jsonModelUser)
    {
        if (jsonModelUser == null) return null; // nothing to convert

        var user = new Common.Model.User(jsonModelUser.UserGuid, jsonModelUser.Email.Trim().ToLowerInvariant())
        {
            FirstName = jsonModelUser.FirstName,
            LastName = jsonModelUser.LastName,
        };
        // If first and last name are set and the display name equals them joined by a space, no
        // custom name is stored; any other non-blank value becomes CustomDisplayName.
        if (!string.IsNullOrWhiteSpace(jsonModelUser.DisplayName)
            && !string.Equals(jsonModelUser.DisplayName, user.DisplayName))
            user.CustomDisplayName = jsonModelUser.DisplayName;

        return user;
    }
}
