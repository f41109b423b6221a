using System.Collections.Generic;
using System.Threading.Tasks;

namespace Amazon.Runtime.SharedInterfaces
{
    /// <summary>
    /// Core Amazon SSO functionality.
    /// </summary>
    public interface ICoreAmazonSSO
    {
        /// <summary>
        /// Retrieves credentials from SSO access token. This method runs synchronously.
        /// </summary>
        /// <param name="accountId">The AWS account ID.</param>
        /// <param name="roleName">The AWS role name.</param>
        /// <param name="accessToken">The AWS access Token.</param>
        /// <param name="additionalProperties">
        /// Optional additional properties which may be used when authenticating.
        /// </param>
        /// <returns>The immutable credentials.</returns>
        ImmutableCredentials CredentialsFromSsoAccessToken(
            string accountId,
            string roleName,
            string accessToken,
            IDictionary<string, object> additionalProperties);

        /// <summary>
        /// Retrieves credentials from SSO access token.
        /// </summary>
        /// <param name="accountId">The AWS account ID.</param>
        /// <param name="roleName">The AWS role name.</param>
        /// <param name="accessToken">The AWS access Token.</param>
        /// <param name="additionalProperties">
        /// Optional additional properties which may be used when authenticating.
        /// </param>
        /// <returns>The immutable credentials.</returns>
        Task<ImmutableCredentials> CredentialsFromSsoAccessTokenAsync(
            string accountId,
            string roleName,
            string accessToken,
            IDictionary<string, object> additionalProperties);
    }
}
