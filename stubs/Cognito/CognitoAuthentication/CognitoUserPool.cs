// Stand-in for the AWS Cognito sign-in service: the user pool a CognitoUser signs in to. The stand-in
// service keeps one store for all pools (see Cognito.StandIn.CognitoUserStore), so the pool holds nothing.
using Amazon.CognitoIdentityProvider;

namespace Amazon.Extensions.CognitoAuthentication;

public class CognitoUserPool
{
    public CognitoUserPool(string poolID, string clientID, AmazonCognitoIdentityProviderClient provider, string clientSecret = null)
    {
    }
}
