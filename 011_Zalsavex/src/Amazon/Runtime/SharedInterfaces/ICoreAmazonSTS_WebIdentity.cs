using System;
using System.Threading.Tasks;

namespace Amazon.Runtime.SharedInterfaces
{
    /// <summary>
    /// Defines lightweight Core Amazon STS Web Identity functionality.
    /// </summary>
    public interface ICoreAmazonSTS_WebIdentity : IDisposable
    {
        /// <summary>
        /// Retrieve credentials by running the whole assume role operation with webidentity
        /// synchronously.
        /// </summary>
        /// <param name="webIdentityToken">The web identity token from the identity provider.</param>
        /// <param name="roleArn">The Amazon Resource Name (ARN) of the role.</param>
        /// <param name="roleSessionName">An optional name of the assumed role's creation.</param>
        /// <param name="options">The option to assume role with WebIdentity</param>
        /// <returns>The immutable credentials</returns>
        AssumeRoleImmutableCredentials CredentialsFromAssumeRoleWithWebIdentityAuthentication(
            string webIdentityToken,
            string roleArn,
            string roleSessionName,
            AssumeRoleWithWebIdentityCredentialsOptions options);

        /// <summary>
        /// Retrieve credentials by running the whole assume role operation with webidentity
        /// asynchronously.
        /// </summary>
        /// <param name="webIdentityToken">The web identity token from the identity provider.</param>
        /// <param name="roleArn">The Amazon Resource Name (ARN) of the role.</param>
        /// <param name="roleSessionName">An optional name of the assumed role's creation.</param>
        /// <param name="options">The option to assume role with WebIdentity</param>
        /// <returns>The immutable credentials</returns>
        Task<AssumeRoleImmutableCredentials> CredentialsFromAssumeRoleWithWebIdentityAuthenticationAsync(
            string webIdentityToken,
            string roleArn,
            string roleSessionName,
            AssumeRoleWithWebIdentityCredentialsOptions options);
    }
}
