// Stand-in for the AWS Cognito sign-in service: the answer to a sign-in or refresh.
namespace Amazon.CognitoIdentityProvider.Model;

public class InitiateAuthResponse
{
    public AuthenticationResultType AuthenticationResult { get; set; }
}
