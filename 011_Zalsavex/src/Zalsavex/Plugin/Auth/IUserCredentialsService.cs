/*
 * Receives the credentials that SetCurrent makes the current ones.
 */
namespace Zalsavex.Plugin.Auth
{
    public interface IUserCredentialsService
    {
        void SetCurrent(UserCredentials userCredentials);
    }
}
