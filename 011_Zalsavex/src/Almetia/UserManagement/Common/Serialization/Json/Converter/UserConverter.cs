/*
 * Maps users between the core model and the JSON model. The generic core-to-JSON path lets the
 * derived JSON user shapes share one copy of the base fields, and the JSON-to-core path normalizes
 * the email and checks the signup type.
 */
using Almetia.UserManagement.Common.Model;
using CoreUser = Almetia.UserManagement.Common.Model.User;
using JsonUser = Almetia.UserManagement.Common.Serialization.Json.Model.User;

namespace Almetia.UserManagement.Common.Serialization.Json.Converter;

public static class UserConverter
{
    /// <summary>
    /// T may be any JsonUser subtype with a parameterless constructor, such as ProjectUser; only
    /// the base fields are filled, and the subtype's own fields keep their defaults for the caller
    /// to set. LastActive comes from the argument, not from the core user.
    /// </summary>
    public static T Convert<T>(CoreUser coreModelUser, DateTime? lastActive) where T : JsonUser, new()
    {
        var jsonModelUser = new T
        {
            UserGuid = coreModelUser.UserGuid,
            Email = coreModelUser.Email,
            DisplayName = coreModelUser.DisplayName,
            FirstName = coreModelUser.FirstName,
            LastName = coreModelUser.LastName,
            Country = coreModelUser.Country,
            SignupType = (int)coreModelUser.SignupType,
            CreatedAt = coreModelUser.CreatedAt,
            IsOptInToGeneralMarketingEmail = coreModelUser.IsSubscribedToGeneralMailingList,
            DeclaredOrganizationName = coreModelUser.DeclaredOrganizationName,
            DeclaredDisciplines = coreModelUser.DeclaredDisciplines,
            LastActive = lastActive
        };

        return jsonModelUser;
    }

    public static JsonUser Convert(CoreUser coreModelUser, DateTime? lastActive)
    {
        return Convert<JsonUser>(coreModelUser, lastActive);
    }

    /// <summary>
    /// Null input gives null. A non-null user with a null Email throws NullReferenceException at
    /// the Trim call.
    /// </summary>
    public static CoreUser? Convert(JsonUser? jsonModelUser)
    {
        if (jsonModelUser == null)
            return null;

        var coreModelUser = new CoreUser(jsonModelUser.UserGuid, jsonModelUser.Email.Trim().ToLowerInvariant(),
            default(Guid?))
        {
            GeneralMarketingEmailPreference = CoreUser.GetEmailPreference(jsonModelUser.IsOptInToGeneralMarketingEmail),
            FirstName = jsonModelUser.FirstName,
            LastName = jsonModelUser.LastName,
            Country = jsonModelUser.Country,
            DeclaredOrganizationName = jsonModelUser.DeclaredOrganizationName,
            DeclaredDisciplines = jsonModelUser.DeclaredDisciplines,
            SignupType = Enum.IsDefined(typeof(SignupType), jsonModelUser.SignupType)
                ? (SignupType)jsonModelUser.SignupType
                : default,
            CreatedAt = jsonModelUser.CreatedAt,
        };

        // CustomDisplayName is set only when the JSON display name is non-blank and differs, by
        // ordinal comparison, from the name the new core user already reports.
        if (!string.IsNullOrWhiteSpace(jsonModelUser.DisplayName) && !string.Equals(jsonModelUser.DisplayName, coreModelUser.DisplayName))
        {
            coreModelUser.CustomDisplayName = jsonModelUser.DisplayName;
        }

        return coreModelUser;
    }
}
