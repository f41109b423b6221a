using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using System.Collections.Generic;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Response of successfully initiating the SRP authentication flow (using an async call such as <see cref="CognitoUser.StartWithSrpAuthAsync"/>)
    /// or when starting any auth flow in a mocking context (through <see cref="InitiateAuthRequest.AuthFlow"/>).
    /// </summary>
    public class AuthFlowResponse
    {
        /// <summary>
        /// Creates a new instance of <see cref="AuthFlowResponse"/>.
        /// </summary>
        public AuthFlowResponse(string sessionId, AuthenticationResultType authenticationResult, ChallengeNameType challengeName, IDictionary<string, string> challengeParameters, IDictionary<string, string> clientMetadata)
        {
            // Values are stored as passed, with no checks.
            SessionID = sessionId;
            // ChallengeName tells callers whether a challenge is pending or AuthenticationResult
            // holds the tokens.
            ChallengeName = challengeName;
            AuthenticationResult = authenticationResult;
            // The dictionaries are kept by reference, so later changes by the caller show through.
            ChallengeParameters = challengeParameters;
            ClientMetadata = clientMetadata;
        }

        /// <summary>
        /// The session ID, required when responding to challenges
        /// </summary>
        public string SessionID { get; }

        /// <summary>
        /// The challenge currently awaiting a response, null if none.
        /// </summary>
        public ChallengeNameType ChallengeName { get; }

        /// <summary>
        /// Authentication result containing tokens if there are no challenges to respond to.
        /// </summary>
        public AuthenticationResultType AuthenticationResult { get; }

        /// <summary>
        /// Parameters for the challenge currently awaiting a response, null if none.
        /// </summary>
        public IDictionary<string, string> ChallengeParameters { get; }

        /// <summary>
        /// Client metadata used in triggers associated with the current challenge, null if none.
        /// </summary>
        public IDictionary<string, string> ClientMetadata { get; }
    }
}
