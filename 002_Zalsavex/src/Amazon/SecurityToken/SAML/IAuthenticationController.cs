using System;
using System.Net;

namespace Amazon.SecurityToken.SAML
{
    /// <summary>
    /// This is used by the SAMLCredentials to authenticate the user credentials
    /// against the identity provider
    /// </summary>
    public interface IAuthenticationController
    {
        /// <summary>
        /// This is used to autenticate the user credentials and return the response
        /// from the identity provider
        /// </summary>
        /// <param name="identityProvider"></param>
        /// <param name="credentials"></param>
        /// <param name="authenticationType"></param>
        /// <param name="proxySettings"></param>
        /// <returns>Returns the response from identity provider</returns>
        string Authenticate(Uri identityProvider, ICredentials credentials, string authenticationType, WebProxy proxySettings);
    }
}
