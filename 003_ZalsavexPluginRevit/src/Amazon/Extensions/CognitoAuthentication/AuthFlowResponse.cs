using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using System.Collections.Generic;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// This class defines the response for all the AuthFlows called by the client.
    /// </summary>
    public class AuthFlowResponse
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AuthFlowResponse(string sessionId, AuthenticationResultType authenticationResult, ChallengeNameType challengeName, IDictionary<string, string> challengeParameters, IDictionary<string, string> clientMetadata)
        {
            // Values are stored as given, with no null checks. The dictionaries are the caller's
            // instances, not copies. The response carries either an authentication result or a
            // challenge to answer next.
            SessionID = sessionId;
            ChallengeName = challengeName;
            AuthenticationResult = authenticationResult;
            ChallengeParameters = challengeParameters;
            ClientMetadata = clientMetadata;
        }

        /// <summary>
        /// Gets the session ID 
        /// </summary>
        public string SessionID { get; }

        /// <summary>
        /// Gets the ChallengeName for an auth flow, if there are any.
        /// </summary>
        public ChallengeNameType ChallengeName { get; }

        /// <summary>
        /// Gets the result of the authentication response. This is only set if the authentication was successful.
        /// </summary>
        public AuthenticationResultType AuthenticationResult { get; }

        /// <summary>
        /// Gets any additional parameters for the auth flow or the challenges defined in challengeName.
        /// </summary>
        public IDictionary<string, string> ChallengeParameters { get; }

        /// <summary>
        /// Gets any additional parameters to pass to the lambda.
        /// </summary>
        public IDictionary<string, string> ClientMetadata { get; }
    }
}
