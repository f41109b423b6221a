using System;

namespace Almetia.UserManagement.Common.Model;

public sealed class MinimalUser : IUser
{
    /// <summary>
    /// CognitoId is null when the fingerprint had no third part or it was not a valid GUID.
    /// </summary>
    public MinimalUser(Guid userGuid, Guid? cognitoId = null)
    {
        UserGuid = userGuid;
        CognitoId = cognitoId;
    }

    public Guid? CognitoId { get; }

    public Guid UserGuid { get; }

    /// <summary>
    /// Falls back to the GUID text because this type carries no name or email.
    /// </summary>
    public string DisplayName => UserGuid.ToString(); // this should never be visible though

    /// <summary>
    /// Try to parse a user based on a string. 
    /// </summary>
    public static bool TryParse(string fingerPrint, out MinimalUser user)
    {
        user = null;
        // A null fingerprint throws here, unlike User.TryParseUserGuid which returns false.
        string[] parts = fingerPrint.Split(':');

        if (parts.Length > 1)
        {
            string version = parts[0];
            // Only the ClientSignInUuidV1 origin number is accepted as the prefix; any other
            // version fails.
            if (string.Equals(version, ((int)StandardUserOrigins.ClientSignInUuidV1).ToString()))
            {
                // Format: version:userguid or version:userGuid:cognitoId
                switch (parts.Length)
                {
                    // Format: version:userguid
                    case 2:
                        if (Guid.TryParse(parts[1], out Guid userGuid))
                        {
                            user = new MinimalUser(userGuid);
                            return true;
                        }

                        break;
                    // Format: version:userguid:cognitoid
                    case 3:
                        if (Guid.TryParse(parts[1], out Guid userGuidV2))
                        {
                            var success = Guid.TryParse(parts[2], out Guid cognitoId);
                            user = new MinimalUser(userGuidV2, success ? cognitoId : null); // if cognito ID cannot be parsed, still return user - as long the userguid could be parsed!
                            return true;
                        }

                        break;
                }
            }
        }

        return false;
    }
}
