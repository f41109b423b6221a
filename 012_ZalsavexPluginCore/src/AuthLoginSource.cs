namespace Zalsavex.Plugin.Core;

/// <summary>
/// Describes how a successful login flow was completed.
/// </summary>
public enum AuthLoginSource
{
    /// <summary>
    /// The presence of an existing active Cognito session was detected at startup — no user prompt was needed.
    /// </summary>
    InitialSession,

    /// <summary>
    /// The user completed a browser-based login (initial or on demand).
    /// </summary>
    InteractiveBrowser,

    /// <summary>
    /// Silent login succeeded using saved refresh credentials from a previous session.
    /// </summary>
    SavedCredentials,
}
