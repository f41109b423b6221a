using Amazon.CognitoIdentityProvider;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Container for the parameters to the initiate authentication using refresh token request.
    /// </summary>
    public class InitiateRefreshTokenAuthRequest
    {
        /// <summary>
        /// REFRESH_TOKEN or REFRESH_TOKEN_AUTH flow types.
        /// </summary>
        public AuthFlowType AuthFlowType { get; set; }
    }
}
