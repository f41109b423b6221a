/*
 * Mutable holder for a password and a client metadata dictionary, with no defaults or validation.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Amazon.Extensions.CognitoAuthentication
{
    public class InitiateAdminNoSrpAuthRequest
    {
        public string Password { get; set; }
        public IDictionary<string, string> ClientMetadata { get; set; }
    }
}
