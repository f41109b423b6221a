// Stand-in for the AWS Cognito sign-in service: the refusal of a wrong password, an unknown user, or an
// unknown or expired refresh token.
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider.Model;

public class NotAuthorizedException : AmazonServiceException
{
    public NotAuthorizedException(string message)
        : base(message)
    {
    }
}
