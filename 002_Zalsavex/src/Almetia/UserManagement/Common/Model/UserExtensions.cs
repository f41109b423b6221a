namespace Almetia.UserManagement.Common.Model;

public static class UserExtensions
{
    /// <summary>
    /// Represent this user by a fingerprint consisting of UUID and other info helpful if a user should be represented
    /// </summary>
    /// <example>1:d0f644d6-1f26-4d08-b600-84727cf878be:acc76bbc-0fec-452c-8911-ad68125ffbff</example>
    public static string FingerPrint(this IUser user)
    {
        // Two parts without a Cognito id and three with one, matching the cases
        // MinimalUser.TryParse accepts.
        if (!user.CognitoId.HasValue) return $"{(int)StandardUserOrigins.ClientSignInUuidV1}:{user.UserGuid}"; 
        return $"{(int)StandardUserOrigins.ClientSignInUuidV1}:{user.UserGuid}:{user.CognitoId}";
    }
}
