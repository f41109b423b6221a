using Amazon.CognitoIdentityProvider;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Defines the REFRESH_TOKEN_AUTH_FLOW request object.
    /// </summary>
    public class InitiateRefreshTokenAuthRequest
    {
        /// <summary>
        /// The AuthenticationFlow of the original request (e.g. The AuthenticationFlow of the original call to StartWithSrpAuth is passed as
        /// AuthFlowType.USER_SRP_AUTH)
        /// </summary>
        public AuthFlowType AuthFlowType { get; set; }
    }
}
