using System;
using System.Net;

namespace Amazon.SecurityToken.SAML
{
    /// <summary>
    /// Defines contract for managing authentication request.
    /// </summary>
    public interface IAuthenticationController
    {
        /// <summary>
        /// Authenticates to IDP using the suppplied authentication type
        /// and credentials.
        /// </summary>
        /// <param name="identityProvider">
        /// Url of the identity provider for authentication request.
        /// </param>
        /// <param name="credentials">Credentials for authentication.</param>
        /// <param name="authenticationType">Type of authentication request. Used to 
        /// apply appropriate credentials since all auth types may not
        /// be compatible with all IDP.
        /// </param>
        /// <param name="proxySettings">Proxy setting for authentication request.</param>
        /// <returns>SAML authentication response.</returns>
        string Authenticate(Uri identityProvider, ICredentials credentials, string authenticationType, 
            WebProxy proxySettings);

    }
}
