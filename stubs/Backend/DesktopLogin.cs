// Stand-in for the product's web app: its desktop-login page. A user of the sign-in stand-in signs in with name and
// password; the answer is a redirect to zalsavex://auth?authInfo=<credentials JSON>, which the browser hands to the
// plug-in manager (the zalsavex:// protocol handler), which saves the credentials for the plug-ins.
using System.Net;
using System.Text.Json.Nodes;
using Amazon;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Runtime;
using Microsoft.IdentityModel.JsonWebTokens;

namespace Backend.StandIn;

public static class DesktopLogin
{
    public const string Path = "/desktop-login";

    public static void MapDesktopLogin(this WebApplication app)
    {
        app.MapGet(Path, () => Page(null, StatusCodes.Status200OK));

        app.MapPost(Path, async (HttpContext context, BackendSettings settings) =>
        {
            if (!context.Request.HasFormContentType)
            {
                return Page("Sign in with the form.", StatusCodes.Status400BadRequest);
            }

            var form = await context.Request.ReadFormAsync();
            var username = form["username"].ToString();
            InitiateAuthResponse response;
            try
            {
                var client = new AmazonCognitoIdentityProviderClient(new AnonymousAWSCredentials(), RegionEndpoint.USEast1);
                response = await client.InitiateAuthAsync(new InitiateAuthRequest
                {
                    AuthFlow = AuthFlowType.USER_PASSWORD_AUTH,
                    ClientId = settings.ClientId,
                    AuthParameters = new Dictionary<string, string>
                    {
                        ["USERNAME"] = username,
                        ["PASSWORD"] = form["password"].ToString(),
                    },
                }, context.RequestAborted);
            }
            catch (Exception e) when (e is NotAuthorizedException or AmazonServiceException)
            {
                return Page(e.Message, StatusCodes.Status401Unauthorized);
            }

            var token = new JsonWebToken(response.AuthenticationResult.AccessToken);
            var credentials = new JsonObject
            {
                ["refreshToken"] = response.AuthenticationResult.RefreshToken,
                ["accessToken"] = response.AuthenticationResult.AccessToken,
                ["clientId"] = settings.ClientId,
                ["poolId"] = settings.PoolId,
                ["userDisplayName"] = token.TryGetPayloadValue<string>("name", out var name) ? name : username,
                ["email"] = token.TryGetPayloadValue<string>("email", out var email) ? email : username,
            };
            return Results.Redirect("zalsavex://auth?authInfo=" + Uri.EscapeDataString(credentials.ToJsonString()));
        });
    }

    private static IResult Page(string? error, int status)
    {
        var message = error == null ? string.Empty : $"<p role=\"alert\">{WebUtility.HtmlEncode(error)}</p>";
        var html = $"""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>Sign in</title></head>
            <body>
            <h1>Sign in to the desktop plug-ins</h1>
            {message}
            <form method="post" action="{Path}">
            <label>E-mail <input name="username" type="text" autocomplete="username"></label>
            <label>Password <input name="password" type="password" autocomplete="current-password"></label>
            <button type="submit">Sign in</button>
            </form>
            </body></html>
            """;
        return Results.Content(html, "text/html; charset=utf-8", statusCode: status);
    }
}
