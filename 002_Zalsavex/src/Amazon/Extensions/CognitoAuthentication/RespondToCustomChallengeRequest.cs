using System.Collections.Generic;
using Amazon.CognitoIdentityProvider.Model;
namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Container for the parameters to the respond to auth challenge.
    /// </summary>
    public class RespondToCustomChallengeRequest
    {
        /// <summary>
        /// Challenge parameters.
        /// </summary>
        public IDictionary<string, string> ChallengeParameters { get; set; }

        /// <summary>
        /// The session which should be passed both ways in challenge-response calls to the service.
        /// If InitiateAuth or RespondToAuthChallenge API call
        /// determines that the caller must pass another challenge, they return a session with other challenge parameters.
        /// This session should be passed as it is to the next RespondToAuthChallenge API call.
        /// </summary>
        public string SessionID { get; set; }

        /// <summary>
        /// Client metadata used in triggers associated with the specificed challenge type
        /// </summary>
        public IDictionary<string, string> ClientMetadata { get; set; } = new Dictionary<string, string>();
    }
}
