namespace Zalsavex.Plugin.Core.Models;

/// <summary>
/// The answer of POST /v1/community/auth: an access token for the community site.
/// </summary>
public class CommunityAuthResponse
{
    public string? AccessToken { get; set; }
}
