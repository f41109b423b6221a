using Amazon.CognitoIdentityProvider.Model;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Container for the parameters to the respond to new password required auth challenge.
    /// </summary>
    public class RespondToNewPasswordRequiredRequest
    {
        /// <summary>
        /// The session which should be passed both ways in challenge-response calls to the service.
        /// If InitiateAuth or RespondToAuthChallenge API call
        /// determines that the caller must pass another challenge, they return a session with other challenge parameters.
        /// This session should be passed as it is to the next RespondToAuthChallenge API call.
        /// </summary>
        public string SessionID { get; set; }

        /// <summary>
        /// The new password to set as the password for the latest password rotation.
        /// </summary>
        public string NewPassword { get; set; }
    }
}
