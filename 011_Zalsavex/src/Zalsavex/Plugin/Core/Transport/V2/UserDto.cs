namespace Zalsavex.Plugin.Core.Transport.V2;

/// <summary>
/// A user as the Zalsavex 2.0 user endpoints return it. <see cref="DisplayName"/> falls back to
/// <see cref="CustomDisplayName"/> when converted.
/// </summary>
public sealed class UserDto
{
    public Guid UserGuid { get; set; }

    public string? Email { get; set; }

    public string? DisplayName { get; set; }

    public string? CustomDisplayName { get; set; }
}
