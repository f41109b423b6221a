/*
 * Holds the signed-in user's credentials in memory only; being logged in just means SetCurrent
 * last stored a non-null value.
 */
namespace Zalsavex.Plugin.Auth;

public class UserCredentialsProvider : IUserCredentialsProvider, IUserCredentialsService
{
    private UserCredentials? currentUserCredentials;

    public bool IsUserLoggedIn => GetUserCredentials() != null;

    public UserCredentials? GetUserCredentials()
    {
        return currentUserCredentials;
    }

    public void SetCurrent(UserCredentials? userCredentials)
    {
        currentUserCredentials = userCredentials;
    }
}
