// Stand-in for the AWS Cognito sign-in service: the challenge names the code refers to.
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider;

public class ChallengeNameType : ConstantClass
{
    public static readonly ChallengeNameType SMS_MFA = new ChallengeNameType("SMS_MFA");

    public ChallengeNameType(string value)
        : base(value)
    {
    }
}
