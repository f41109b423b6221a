using System;

namespace Almetia.UserManagement.Common.Model;

/// <summary>
/// A user with account details such as first name, last name and e-mail.
/// </summary>
public class User : IUser
{
    /// <summary>
    /// Email is stored as given; callers normalise it first.
    /// </summary>
    public User(Guid userGuid, string email, Guid? cognitoId = null)
    {
        UserGuid = userGuid;
        Email = email;
        CognitoId = cognitoId;
    }

    /// <summary>
    /// Custom ID we need to use for integrating social identity providers, we use Cognito as such
    /// </summary>
    public Guid? CognitoId { get; }

    public Guid UserGuid { get; }

    public string Email { get; }

    public string FirstName { get; set; }

    public string MiddleName { get; set; }

    public string LastName { get; set; }

    public string CustomDisplayName { get; set; }

    /// <summary>
    /// Dynamically calculate the "real" display name based on the user's name and customization
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(CustomDisplayName))
                return CustomDisplayName;

            if (!string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName))
                return FirstName + " " + LastName;

            // With only one of the names set, that name is used; with neither, the email.
            // Whitespace-only names are not null, so they win over the email.
            return FirstName ?? LastName ?? Email;
        }
    }

    /// <summary>
    /// Parse the user guid from a fingerprint.
    /// </summary>
    public static bool TryParseUserGuid(string fingerPrint, out Guid userGuid)
    {
        userGuid = Guid.Empty;
        if (fingerPrint == null) return false;

        string[] parts = fingerPrint.Split(':');

        if (parts.Length > 1)
        {
            string version = parts[0];

            if (version.Equals(((int)StandardUserOrigins.ClientSignInUuidV1).ToString()))
                if (Guid.TryParse(parts[1], out userGuid))
                    return true;
        }

        return false;
    }
}
