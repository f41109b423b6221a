// Stand-in for the AWS Cognito sign-in service: a user signing in with a password. The stand-in service
// checks the password itself, so no SRP exchange takes place; the answer has the same shape.
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;

namespace Amazon.Extensions.CognitoAuthentication;

public class CognitoUser
{
    private readonly string userID;
    private readonly string clientID;
    private readonly AmazonCognitoIdentityProviderClient provider;

    public CognitoUser(string userID, string clientID, CognitoUserPool pool, AmazonCognitoIdentityProviderClient provider)
    {
        this.userID = userID;
        this.clientID = clientID;
        this.provider = provider;
    }

    /// <summary>Signs in with the request's password; a wrong password or an unknown user throws
    /// <see cref="NotAuthorizedException"/>.</summary>
    public async Task<AuthFlowResponse> StartWithSrpAuthAsync(InitiateSrpAuthRequest srpRequest)
    {
        var response = await provider.InitiateAuthAsync(new InitiateAuthRequest
        {
            AuthFlow = AuthFlowType.USER_PASSWORD_AUTH,
            ClientId = clientID,
            AuthParameters = new Dictionary<string, string>
            {
                { "USERNAME", userID },
                { "PASSWORD", srpRequest.Password },
            },
        }).ConfigureAwait(false);

        return new AuthFlowResponse(null, response.AuthenticationResult, null, new Dictionary<string, string>(), srpRequest.ClientMetadata);
    }
}
