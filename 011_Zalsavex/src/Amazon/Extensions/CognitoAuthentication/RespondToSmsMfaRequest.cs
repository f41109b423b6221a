using Amazon.CognitoIdentityProvider;

// ReSharper disable once CheckNamespace
namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Always answers an SMS_MFA challenge, even when an initializer assigns another type.
    /// </summary>
    public class RespondToSmsMfaRequest : RespondToMfaRequest
    {
        public override ChallengeNameType ChallengeNameType
        {
            get => ChallengeNameType.SMS_MFA;
            set { } // left empty intentionally to prevent the user overriding it
        }
    }
}
