namespace Zalsavex.Plugin.Auth;

/// <summary>
/// The signed-in user's tokens and identity, as kept encrypted on disk by <see cref="UserCredentialsHelper"/>.
/// </summary>
public class UserCredentials
{
    public string? RefreshToken { get; set; }

    public string? AccessToken { get; set; }

    public string? ClientId { get; set; }

    public string? PoolId { get; set; }

    public string? UserDisplayName { get; set; }

    public string? Email { get; set; }
}
