/*
 * Builds the fingerprint read back by MinimalUser.TryParse: "system", "1:<guid>", or
 * "1:<guid>:<cognitoId>".
 */
namespace Almetia.UserManagement.Common.Model;

public static class UserExtensions
{
    public static string FingerPrint(this IUser user)
    {
        if (user is SystemUser)
        {
            return "system";
        }
        if (user.CognitoId == null) {
			return $"{1}:{user.UserGuid}";
		}
		return $"{1}:{user.UserGuid}:{user.CognitoId}";
    }
}
