/*
 * Gets an SSO token response from a request object, either synchronously or as a Task.
 */
using System.Threading.Tasks;

namespace Amazon.Runtime.SharedInterfaces
{
    public interface ICoreAmazonSSOOIDC
    {
        GetSsoTokenResponse GetSsoToken(GetSsoTokenRequest getSsoTokenRequest);
        Task<GetSsoTokenResponse> GetSsoTokenAsync(GetSsoTokenRequest getSsoTokenRequest);
    }
}
