namespace Zalsavex.Plugin.Core.Models;

/// <summary>
/// The deprecated.json of the installer releases repository: every plug-in version up to
/// <see cref="LastDeprecatedVersion"/> is withdrawn, and users are sent to <see cref="UpdateUrl"/>.
/// </summary>
public class DeprecationInfo
{
    public string? LastDeprecatedVersion { get; set; }

    public string? UpdateUrl { get; set; }
}
