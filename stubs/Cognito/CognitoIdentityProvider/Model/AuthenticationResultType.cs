// Stand-in for the AWS Cognito sign-in service: the tokens a sign-in or refresh hands out.
namespace Amazon.CognitoIdentityProvider.Model;

public class AuthenticationResultType
{
    public string AccessToken { get; set; }

    /// <summary>Set by a password sign-in only; a refresh keeps the refresh token it was given.</summary>
    public string RefreshToken { get; set; }
}
