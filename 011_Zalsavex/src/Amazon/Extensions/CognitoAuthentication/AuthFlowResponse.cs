/*
 * Holds the outcome of one authentication step: a session identifier, an authentication result, a
 * challenge name with its parameters, and client metadata. Values are set once through the
 * constructor and exposed through get-only properties, but the two dictionaries stay mutable for
 * anyone holding a reference to them.
 */
using System.Collections.Generic;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;

// ReSharper disable once CheckNamespace
namespace Amazon.Extensions.CognitoAuthentication
{
    public class AuthFlowResponse
    {
        /// <summary>
        /// No argument is checked for null, and the dictionary references are stored as passed
        /// rather than copied.
        /// </summary>
        public AuthFlowResponse(
            string sessionId,
            AuthenticationResultType authenticationResult,
            ChallengeNameType challengeName,
            IDictionary<string, string> challengeParameters,
            IDictionary<string, string> clientMetadata)
        {
            SessionID = sessionId;
            ChallengeName = challengeName;
            AuthenticationResult = authenticationResult;
            ChallengeParameters = challengeParameters;
            ClientMetadata = clientMetadata;
        }

        public string SessionID { get; }
        public ChallengeNameType ChallengeName { get; }
        public AuthenticationResultType AuthenticationResult { get; }
        public IDictionary<string, string> ChallengeParameters { get; }
        public IDictionary<string, string> ClientMetadata { get; }
    }
}
