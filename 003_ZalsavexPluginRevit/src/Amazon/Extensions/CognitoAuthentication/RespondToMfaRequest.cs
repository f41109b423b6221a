using Amazon.CognitoIdentityProvider;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// This class is the request object for a successful StartWithSrpAuth call which requires MFA.
    /// </summary>
    public class RespondToMfaRequest
    {
        /// <summary>
        /// The session ID from the AuthFlowResponse object
        /// </summary>
        public virtual string SessionID { get; set; }

        /// <summary>
        /// The user's code entered after receiving the MFA code in their physical device.
        /// </summary>
        public virtual string MfaCode { get; set; }

        /// <summary>
        /// The challenge name returned in the AuthFlowResponse
        /// </summary>
        public virtual ChallengeNameType ChallengeNameType { get; set; }
    }

    /// <summary>
    /// An MFA request whose challenge is fixed to SMS_MFA.
    /// </summary>
    public class RespondToSmsMfaRequest : RespondToMfaRequest
    {
        /// <summary>
        /// The value of challenge name is always SMS_MFA
        /// </summary>
        public override ChallengeNameType ChallengeNameType
        {
            // The setter discards any value, so assigning through the base type or an initializer
            // never changes the challenge.
            get => ChallengeNameType.SMS_MFA;
            set { }
        }
    }
}
