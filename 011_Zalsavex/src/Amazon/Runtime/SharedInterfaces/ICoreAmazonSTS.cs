using System;
using System.Net;

namespace Amazon.Runtime.SharedInterfaces
{
    /// <summary>
    /// Defines lightweight Core Amazon STS functionality.
    /// </summary>
    public interface ICoreAmazonSTS
    {
        /// <summary>
        /// Retrieve credentials by running the whole assume role in AssumeRole operation
        /// synchronously.
        /// </summary>
        /// <param name="roleArn">The Arn of the role to be assumed.</param>
        /// <param name="roleSessionName">An optional name of the assumed role's creation.</param>
        /// <param name="options">The option to assume role</param>
        /// <returns>The immutable credentials</returns>
        AssumeRoleImmutableCredentials CredentialsFromAssumeRoleAuthentication(
            string roleArn,
            string roleSessionName,
            AssumeRoleAWSCredentialsOptions options);

        /// <summary>
        /// Retrieve credentials by running the whole assume role with SAML operation
        /// synchronously.
        /// </summary>
        /// <param name="endpoint">The endpoint for saml endpoint.</param>
        /// <param name="authenticationType">Authentication type such as NTLM, BASIC etc..</param>
        /// <param name="roleARN">Amazon Resource Name (ARN) of the role.</param>
        /// <param name="credentialDuration">The duration of the credentials.</param>
        /// <param name="userCredential">The user credential.</param>
        SAMLImmutableCredentials CredentialsFromSAMLAuthentication(
            string endpoint,
            string authenticationType,
            string roleARN,
            TimeSpan credentialDuration,
            ICredentials userCredential);
    }
}
