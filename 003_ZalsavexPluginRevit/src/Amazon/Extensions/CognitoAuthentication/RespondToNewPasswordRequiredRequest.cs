namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Answers a new-password challenge. SessionID must come from the response that raised it.
    /// </summary>
    public class RespondToNewPasswordRequiredRequest
    {
        /// <summary>
        /// SessionID from the AuthFlowResponse object.
        /// </summary>
        public string SessionID { get; set; }

        /// <summary>
        /// The user's new password 
        /// </summary>
        public string NewPassword { get; set; }
    }
}
