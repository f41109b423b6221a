/*
 * Turns an SSO access token for an account id and role name into ImmutableCredentials, either
 * synchronously or as a Task. Extra settings go in additionalProperties.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Amazon.Runtime.SharedInterfaces
{
    public interface ICoreAmazonSSO
    {
        ImmutableCredentials CredentialsFromSsoAccessToken(string accountId, string roleName, string accessToken, IDictionary<string, object> additionalProperties);
        Task<ImmutableCredentials> CredentialsFromSsoAccessTokenAsync(string accountId, string roleName, string accessToken, IDictionary<string, object> additionalProperties);
    }
}
