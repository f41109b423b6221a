using Amazon.CognitoIdentityProvider;

// ReSharper disable once CheckNamespace
namespace Amazon.Extensions.CognitoAuthentication
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class RespondToMfaRequest
    {
        /// <summary>
        /// Members are virtual so subtypes can fix ChallengeNameType, as RespondToSmsMfaRequest
        /// does.
        /// </summary>
        public virtual string SessionID { get; set; }
        public virtual string MfaCode { get; set; }
        public virtual ChallengeNameType ChallengeNameType { get; set; }
    }
}
