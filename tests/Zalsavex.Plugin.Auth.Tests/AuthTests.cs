using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider.Model;
using Cognito.StandIn;
using Microsoft.IdentityModel.JsonWebTokens;
using Xunit;

namespace Zalsavex.Plugin.Auth.Tests;

public class AuthTests : IDisposable
{
    private const string ClientId = "test-app-client";
    private const string PoolId = "us-east-2_TestPool";

    private readonly string dir;
    private readonly string refreshToken;

    public AuthTests()
    {
        // The sign-in stand-in keeps its users in the store the setting names: a fresh one per test.
        dir = Path.Combine(Path.GetTempPath(), "zalsavex-auth-tests-" + Guid.NewGuid().ToString("N"));
        // The variable is process-wide and must be set before Open, so that the store is created
        // in this test's folder.
        Environment.SetEnvironmentVariable(CognitoUserStore.PathVariable, Path.Combine(dir, "store.json"));
        var store = CognitoUserStore.Open();
        store.AddUser("ann@example.com", "secret", "ann@example.com", "Ann Lee");
        refreshToken = store.IssueRefreshToken("ann@example.com", ClientId);
    }

    public void Dispose() => Directory.Delete(dir, recursive: true);

    [Fact]
    public async Task TokenNearExpiryIsRefreshedAndCredentialsUpdated()
    {
        // With 30 s left, the refresh replaces the token; the next test shows that a token with an
        // hour left is kept.
        var expiring = Jwt(DateTimeOffset.UtcNow.AddSeconds(30));
        var creds = Credentials(refreshToken, expiring);

        await Auth.RefreshTokensAsync(creds, CancellationToken.None);

        Assert.NotEqual(expiring, creds.AccessToken);
        // The new token has more than 60 s left and carries the store user's e-mail.
        Assert.True(Auth.CheckJwtLifetime(creds.AccessToken, 60));
        Assert.Equal("ann@example.com", new JsonWebToken(creds.AccessToken).GetPayloadValue<string>("email"));
        // A refresh replaces only the access token; the refresh token stays.
        Assert.Equal(refreshToken, creds.RefreshToken);
    }

    [Fact]
    public async Task FreshTokenIsKeptUnlessForced()
    {
        var fresh = Jwt(DateTimeOffset.UtcNow.AddHours(1));
        var creds = Credentials(refreshToken, fresh);

        await Auth.RefreshTokensAsync(creds, CancellationToken.None);
        Assert.Equal(fresh, creds.AccessToken);

        // force refreshes whatever the token's remaining lifetime.
        await Auth.RefreshTokensAsync(creds, CancellationToken.None, force: true);
        Assert.NotEqual(fresh, creds.AccessToken);
    }

    [Fact]
    public async Task UnknownRefreshTokenFaultsWithNotAuthorized()
    {
        var expiring = Jwt(DateTimeOffset.UtcNow.AddSeconds(30));
        var creds = Credentials("unknown-refresh-token", expiring);

        // AuthFlow awaits the refresh in a continuation and logs out on this inner exception.
        var refresh = Auth.RefreshTokensAsync(creds, CancellationToken.None, force: true);
        // ContinueWith waits without rethrowing, so the test can inspect the faulted task's inner
        // exception itself.
        await refresh.ContinueWith(_ => { });

        Assert.True(refresh.IsFaulted);
        Assert.IsType<NotAuthorizedException>(refresh.Exception!.InnerException);
        // A failed refresh leaves the credentials as they were.
        Assert.Equal(expiring, creds.AccessToken);
    }

    [Fact]
    public void CheckJwtLifetimeOnFreshExpiringAndMalformedTokens()
    {
        Assert.True(Auth.CheckJwtLifetime(Jwt(DateTimeOffset.UtcNow.AddHours(1)), 60));

        var expiring = Jwt(DateTimeOffset.UtcNow.AddSeconds(30));
        // The token expires in 30 s and the margin is 60 s, so it fails. Without a margin, the
        // same token passes, while one that expired 5 s ago fails.
        Assert.False(Auth.CheckJwtLifetime(expiring, 60));
        Assert.True(Auth.CheckJwtLifetime(expiring));
        Assert.False(Auth.CheckJwtLifetime(Jwt(DateTimeOffset.UtcNow.AddSeconds(-5))));

        // AuthFlow catches these: not a JWT, or a JWT without exp.
        Assert.ThrowsAny<ArgumentException>(() => Auth.CheckJwtLifetime("not-a-jwt", 60));
        // Jwt(null) omits exp.
        Assert.ThrowsAny<ArgumentException>(() => Auth.CheckJwtLifetime(Jwt(null), 60));
    }

    private static UserCredentials Credentials(string refresh, string access) => new UserCredentials
    {
        RefreshToken = refresh,
        AccessToken = access,
        ClientId = ClientId,
        PoolId = PoolId,
    };

    /// <summary>
    /// The three parts are header, payload and signature, each base64url-encoded. The signature
    /// part is not computed from the other two; these tests depend only on the payload.
    /// </summary>
    private static string Jwt(DateTimeOffset? expiry)
    {
        var payload = expiry == null
            ? "{\"sub\":\"someone\"}"
            : "{\"sub\":\"someone\",\"exp\":" + expiry.Value.ToUnixTimeSeconds() + "}";
        return Base64Url("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + Base64Url(payload) + "." + Base64Url("signature");
    }

    /// <summary>
    /// Base64url: strips "=" padding and replaces '+' with '-' and '/' with '_'.
    /// </summary>
    private static string Base64Url(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
