/*
 * Mutable holder for a password, three device-related strings, client metadata and a boolean flag;
 * every member starts null or false, unvalidated.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Amazon.Extensions.CognitoAuthentication
{
    public class InitiateSrpAuthRequest
    {
        public string Password { get; set; }
        public string DevicePass { get; set; }
        public string DeviceVerifier { get; set; }
        public string DeviceGroupKey { get; set; }
        public IDictionary<string, string> ClientMetadata { get; set; }
        public bool IsCustomAuthFlow { get; set; }
    }
}
