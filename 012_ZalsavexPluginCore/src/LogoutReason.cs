namespace Zalsavex.Plugin.Core;

/// <summary>
/// Enumeration indicating the specific issue that caused logout.
/// </summary>
public enum LogoutReason
{
    /// <summary>
    /// A logout requested by the user.
    /// </summary>
    UserRequested,

    /// <summary>
    /// Credentials expired or became invalid.
    /// </summary>
    CredentialsExpired,

    /// <summary>
    /// Login failed.
    /// </summary>
    LoginFailed,

    /// <summary>
    /// Failed to restore a user session in a different environment.
    /// </summary>
    EnvironmentChanged,
}
