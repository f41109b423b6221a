using System.Collections.Generic;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Defines the CUSTOM_AUTH_FLOW request object.
    /// </summary>
    public class RespondToCustomChallengeRequest
    {
        /// <summary>
        /// Additional state information passed to the UserPool lambdas, in the ClientMetaData parameter
        /// </summary>
        public IDictionary<string, string> ClientMetadata { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// The responses to the challenge that was defined in the challengeName previously returned in the AuthenticationResponse.
        /// </summary>
        public IDictionary<string, string> ChallengeParameters { get; set; }

        /// <summary>
        /// The SessionID returned in the AuthFlowReponse.
        /// </summary>
        public string SessionID { get; set; }
    }
}
