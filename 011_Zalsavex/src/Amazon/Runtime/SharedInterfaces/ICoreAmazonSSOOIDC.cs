using System.Threading.Tasks;

namespace Amazon.Runtime.SharedInterfaces
{
    /// <summary>
    /// Core Amazon SSOOIDC functionality.
    /// </summary>
    public interface ICoreAmazonSSOOIDC
    {
        /// <summary>
        /// Retrieves SSO token for SSO access token. This method runs synchronously.
        /// </summary>
        /// <param name="getSsoTokenRequest">
        /// The request for retrieving SSO token for SSO access token.
        /// </param>
        /// <returns>The response retrieving SSO token for SSO access token.</returns>
        GetSsoTokenResponse GetSsoToken(GetSsoTokenRequest getSsoTokenRequest);

        /// <summary>
        /// Retrieves SSO token for SSO access token.
        /// </summary>
        /// <param name="getSsoTokenRequest">
        /// The request for retrieving SSO token for SSO access token.
        /// </param>
        /// <returns>The response retrieving SSO token for SSO access token.</returns>
        Task<GetSsoTokenResponse> GetSsoTokenAsync(GetSsoTokenRequest getSsoTokenRequest);
    }
}
