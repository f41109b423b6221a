/*
 * Gets STS credentials in one of two ways: by assuming a role with options, or by SAML sign-in to
 * an endpoint using user credentials and a duration.
 */
using System;
using System.Net;

namespace Amazon.Runtime.SharedInterfaces
{
    public interface ICoreAmazonSTS
    {
        AssumeRoleImmutableCredentials CredentialsFromAssumeRoleAuthentication(string roleArn, string roleSessionName, AssumeRoleAWSCredentialsOptions options);
        SAMLImmutableCredentials CredentialsFromSAMLAuthentication(string endpoint, string authenticationType, string roleARN, TimeSpan credentialDuration, ICredentials userCredential);
    }
}
