using Amazon.CognitoIdentityProvider;

// ReSharper disable once CheckNamespace
namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    ///     This is a subset of InitiateAuthRequest that supports only 
    ///     refresh token authentication.
    /// </summary>
    public class InitiateRefreshTokenAuthRequest
    {
        /// <summary>
        /// AuthFlowType is a class in the SDK, so this stays null until set.
        /// </summary>
        public AuthFlowType AuthFlowType { get; set; }
    }
}
