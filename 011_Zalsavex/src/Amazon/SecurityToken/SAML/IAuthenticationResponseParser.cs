namespace Amazon.SecurityToken.SAML
{
    /// <summary>
    /// Contract for authentication response parser.
    /// </summary>
    public interface IAuthenticationResponseParser
    {
        /// <summary>
        /// Parses the authentication response and returns SAML assertion.
        /// </summary>
        /// <param name="authenticationResponse">Authentication response from SAML IDP.</param>
        /// <returns>SAML assertion from parsed response.</returns>
        SAMLAssertion Parse(string authenticationResponse);
    }
}
