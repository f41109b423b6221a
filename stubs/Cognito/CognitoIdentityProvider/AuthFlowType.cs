// Stand-in for the AWS Cognito sign-in service: the authentication flows the code starts.
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider;

public class AuthFlowType : ConstantClass
{
    public static readonly AuthFlowType REFRESH_TOKEN_AUTH = new AuthFlowType("REFRESH_TOKEN_AUTH");
    public static readonly AuthFlowType USER_PASSWORD_AUTH = new AuthFlowType("USER_PASSWORD_AUTH");

    public AuthFlowType(string value)
        : base(value)
    {
    }
}
