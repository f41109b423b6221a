/*
 * Names the three ways a sign-in can originate, including saved credentials.
 */
namespace Zalsavex.Plugin.Core.Authentication;

public enum AuthLoginSource
{
    InitialSession,
    InteractiveBrowser,
    SavedCredentials
}
