using Amazon.CognitoIdentityProvider;
using System.Linq;
using Amazon.CognitoIdentityProvider.Model;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Container for the parameters to the respond to auth challenge.
    /// </summary>
    public class RespondToMfaRequest
    {
        /// <summary>
        /// The session which should be passed both ways in challenge-response calls to the service.
        /// If InitiateAuth or RespondToAuthChallenge API call
        /// determines that the caller must pass another challenge, they return a session with other challenge parameters.
        /// This session should be passed as it is to the next RespondToAuthChallenge API call.
        /// </summary>
        public virtual string SessionID { get; set; }

        /// <summary>
        /// The multi factor code received from SMS.
        /// </summary>
        public virtual string MfaCode { get; set; }

        /// <summary>
        /// Challenge name received from previous authentication.
        /// </summary>
        public virtual ChallengeNameType ChallengeNameType { get; set; }
    }

    /// <summary>
    /// Specific Container for responding to a SMS_MFA this does not require the challenge name to be passed
    /// </summary>
    public class RespondToSmsMfaRequest : RespondToMfaRequest
    {
        /// <summary>
        /// Always reports SMS_MFA, whatever a caller assigns.
        /// </summary>
        public override ChallengeNameType ChallengeNameType
        {
            get => ChallengeNameType.SMS_MFA;
            // The empty setter keeps the property settable through the base type while discarding
            // the value.
            set { }
        }
    }
}
