/*
 * Reports whether a user is logged in and supplies their credentials.
 */
namespace Zalsavex.Plugin.Auth
{
    public interface IUserCredentialsProvider
    {
        bool IsUserLoggedIn { get; }

        UserCredentials GetUserCredentials();
    }
}
