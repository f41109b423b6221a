/*
 * Holds only a user's GUID and an optional CognitoId, with DisplayName being the GUID text.
 * TryParse rebuilds such a user from a colon-separated fingerprint whose first part must be "1".
 */
using System;

namespace Almetia.UserManagement.Common.Model;

public sealed class MinimalUser : IUser
{
	public MinimalUser(Guid userGuid, Guid? cognitoId = null)
	{
		UserGuid = userGuid;
        CognitoId = cognitoId;
	}

    public Guid? CognitoId { get; }

    public Guid UserGuid { get; }

    public string DisplayName => UserGuid.ToString();

    /// <summary>
    /// For example, "1:&lt;guid&gt;" gives a user without CognitoId and
    /// "1:&lt;guid&gt;:&lt;guid&gt;" sets both. A tenant other than "1", four or more parts, or a
    /// bad first GUID returns false with user left null.
    /// </summary>
    public static bool TryParse(string fingerPrint, out MinimalUser? user)
    {
        user = null;
        var split = fingerPrint.Split(':');
        if (split.Length <= 1)
            return false;

        var tenant = split[0];
        if (!string.Equals(tenant, (1).ToString()))
            return false;
        switch (split.Length) {
            case 2:
                if (Guid.TryParse(split[1], out var userGuidOnly)) {
                    user = new MinimalUser(userGuidOnly);
                    return true;
			    }
			    break;

		    case 3:
			    if (Guid.TryParse(split[1], out var userGuidWithCognito)) {
				    if (Guid.TryParse(split[2], out var cognitoId)) {
					    user = new MinimalUser(userGuidWithCognito, cognitoId);
                        return true;
                    }
                    // A third part that is not a GUID is dropped instead of failing the parse.
                    user = new MinimalUser(userGuidWithCognito);
                    return true;
			    }
			    break;
		    default:
			    break;
		}
        return false;
    }

}
