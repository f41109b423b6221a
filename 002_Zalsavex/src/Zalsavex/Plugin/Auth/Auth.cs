using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Runtime;
using Microsoft.IdentityModel.JsonWebTokens;

namespace Zalsavex.Plugin.Auth;

/// <summary>
/// Reads the lifetime of the Cognito access token and refreshes it through the user pool the
/// credentials name.
/// </summary>
public static class Auth
{
    /// <summary>
    /// Without force, a token with this many seconds or less left is refreshed.
    /// </summary>
    private const int RefreshBeforeExpirySeconds = 60;

    /// <summary>
    /// Applies the SDK settings the Cognito clients rely on; call it before creating one.
    /// </summary>
    public static void ConfigureAwsSdk()
    {
        // Inside a host program the SDK must not write its cache files into the user's profile.
        AWSConfigs.UseSdkCache = false;
    }

    /// <summary>
    /// Returns true while the JWT's exp lies more than <paramref name="seconds"/> seconds ahead.
    /// Throws an ArgumentException for a token that is not a JWT or has no exp.
    /// </summary>
    public static bool CheckJwtLifetime(string token, int seconds = 0)
    {
        var jwt = new JsonWebToken(token);
        var expiry = DateTimeOffset.FromUnixTimeSeconds(jwt.GetPayloadValue<long>("exp"));
        return expiry > DateTimeOffset.UtcNow.AddSeconds(seconds);
    }

    /// <summary>
    /// Trades the refresh token for a new access token when the current one is missing, unreadable
    /// or near its expiry, or always with <paramref name="force"/>. A refresh token the pool refuses
    /// throws <see cref="NotAuthorizedException"/> and leaves the credentials as they were.
    /// </summary>
    public static async Task RefreshTokensAsync(UserCredentials credentials, CancellationToken cancellationToken, bool force = false)
    {
        if (!force && !IsNearExpiry(credentials.AccessToken))
        {
            return;
        }

        ConfigureAwsSdk();

        // The pool ID has the form "<region>_<id>".
        var provider = new AmazonCognitoIdentityProviderClient(
            new AnonymousAWSCredentials(),
            RegionEndpoint.GetBySystemName(credentials.PoolId.Split('_')[0]));

        var response = await provider.InitiateAuthAsync(new InitiateAuthRequest
        {
            AuthFlow = AuthFlowType.REFRESH_TOKEN_AUTH,
            ClientId = credentials.ClientId,
            AuthParameters = new Dictionary<string, string>
            {
                { "REFRESH_TOKEN", credentials.RefreshToken },
            },
        }, cancellationToken).ConfigureAwait(false);

        credentials.AccessToken = response.AuthenticationResult.AccessToken;
    }

    private static bool IsNearExpiry(string accessToken)
    {
        if (string.IsNullOrEmpty(accessToken))
        {
            return true;
        }

        try
        {
            return !CheckJwtLifetime(accessToken, RefreshBeforeExpirySeconds);
        }
        catch (ArgumentException)
        {
            return true;
        }
    }
}
