// Stand-in for the AWS Cognito sign-in service: the client answers from the local user store
// (CognitoUserStore, whose file a setting points at) instead of calling the service.
using System;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Runtime;
using Cognito.StandIn;

namespace Amazon.CognitoIdentityProvider;

public class AmazonCognitoIdentityProviderClient
{
    private readonly RegionEndpoint region;

    /// <summary>
    /// The credentials argument is ignored; the region is used only to name it in the
    /// unsupported-flow error.
    /// </summary>
    public AmazonCognitoIdentityProviderClient(AWSCredentials credentials, RegionEndpoint region)
    {
        this.region = region ?? throw new ArgumentNullException(nameof(region));
    }

    public Task<InitiateAuthResponse> InitiateAuthAsync(InitiateAuthRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var store = CognitoUserStore.Open();
        var parameters = request.AuthParameters;

        AuthenticationResultType result;
        if (request.AuthFlow == AuthFlowType.REFRESH_TOKEN_AUTH)
        {
            result = store.Refresh(Parameter(parameters, "REFRESH_TOKEN"), request.ClientId);
        }
        else if (request.AuthFlow == AuthFlowType.USER_PASSWORD_AUTH)
        {
            result = store.SignIn(Parameter(parameters, "USERNAME"), Parameter(parameters, "PASSWORD"), request.ClientId);
        }
        else
        {
            // Flows other than these two throw here, whereas the real service also accepts others,
            // such as USER_SRP_AUTH.
            throw new AmazonServiceException($"Auth flow {request.AuthFlow} is not supported in {region.SystemName}.");
        }

        // Every response here carries tokens and never a challenge such as SMS_MFA, which the real
        // service can return in place of tokens.
        return Task.FromResult(new InitiateAuthResponse { AuthenticationResult = result });
    }

    private static string Parameter(System.Collections.Generic.IDictionary<string, string> parameters, string name) =>
        parameters != null && parameters.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value)
            ? value
            : throw new AmazonServiceException($"Missing required parameter {name}.");
}
