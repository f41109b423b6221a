using System.Linq;

namespace Amazon.SecurityToken.SAML
{
    /// <summary>
    /// Current implementation of the authentication response parser interface
    /// will be used to parse the saml response for role properties
    /// </summary>
    public interface IAuthenticationResponseParser
    {
        /// <summary>
        /// This will parse the authentication response from identity provider
        /// and return the extracted role properties
        /// </summary>
        /// <param name="authenticationResponse"></param>
        /// <returns>Returns the SAMLAssertion class with the AWS specific properties</returns>
        SAMLAssertion Parse(string authenticationResponse);
    }
}
