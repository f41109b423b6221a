/*
 * Exchanges a web identity token, role ARN and session name for assume-role credentials, either
 * synchronously or as a Task. It extends IDisposable, so callers should dispose implementations
 * after use.
 */
using System.Threading.Tasks;

namespace Amazon.Runtime.SharedInterfaces
{
    public interface ICoreAmazonSTS_WebIdentity : System.IDisposable
    {
        AssumeRoleImmutableCredentials CredentialsFromAssumeRoleWithWebIdentityAuthentication(string webIdentityToken, string roleArn, string roleSessionName, AssumeRoleWithWebIdentityCredentialsOptions options);
        Task<AssumeRoleImmutableCredentials> CredentialsFromAssumeRoleWithWebIdentityAuthenticationAsync(string webIdentityToken, string roleArn, string roleSessionName, AssumeRoleWithWebIdentityCredentialsOptions options);
    }
}
