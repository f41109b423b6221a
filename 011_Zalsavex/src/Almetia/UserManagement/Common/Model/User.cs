/*
 * Full user record whose GUID, email and CognitoId are set once in the constructor, while profile,
 * status, signup and marketing fields stay settable. DisplayName prefers a non-blank custom name,
 * then the full name, then one name, then the email. TryParseUserGuid reads only the GUID out of a
 * fingerprint.
 */
using System;
using System.Collections.Generic;

namespace Almetia.UserManagement.Common.Model;

public class User : IUser
{
    public User(Guid userGuid, string email, Guid? cognitoId = null)
    {
        UserGuid = userGuid;
        Email = email;
        CognitoId = cognitoId;
    }

    public Guid? CognitoId { get; }

    public Guid UserGuid { get; }
    public string Email { get; }
    public string? FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string? LastName { get; set; }

    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(CustomDisplayName))
                return CustomDisplayName!;

            if (!string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName))
                return $"{FirstName} {LastName}";

            // Reached only when a custom name is missing and at least one of the two names is
            // blank. A whitespace-only FirstName is still returned here, so FirstName " " with
            // LastName "Li" gives " ".
            return FirstName ?? LastName ?? Email;
        }
    }

    public string? CustomDisplayName { get; set; }
    public string? Country { get; set; }
    public UserStatus? Status { get; set; }
    public DateTime? CreatedAt { get; set; }
    public SignupType SignupType { get; set; }
    public MarketingEmailPreference? GeneralMarketingEmailPreference {  get; set; }
    /// <summary>
    /// A null preference counts as not subscribed.
    /// </summary>
    public bool IsSubscribedToGeneralMailingList => GeneralMarketingEmailPreference == MarketingEmailPreference.OptIn;

    public static MarketingEmailPreference GetEmailPreference(bool? optIn)
    {
        // A missing answer counts as opting out, so only true maps to OptIn.
        if (optIn == null || !optIn.Value)
        {
            return MarketingEmailPreference.OptOut;
        }
        else
        {
            return MarketingEmailPreference.OptIn;
        }
    }

    public DateTime? LastActive { get; set; }

    public string? DeclaredOrganizationName { get; set; }
    public IEnumerable<string>? DeclaredDisciplines { get; set; }

    public static bool TryParseUserGuid(string fingerPrint, out Guid userGuid)
    {
        userGuid = Guid.Empty;

        // Unlike MinimalUser.TryParse, a null fingerprint returns false here, and any parts after
        // the second are ignored.
        var split = fingerPrint?.Split(':');
        if (split is { Length: > 1 })
        {
            var tenant = split[0];
            if (string.Equals(tenant, (1).ToString()))
            {
                return Guid.TryParse(split[1], out userGuid);
            }
        }

        return false;
    }
    public bool IsUserActive()
    {
        return Status == UserStatus.Active;
    }
}
