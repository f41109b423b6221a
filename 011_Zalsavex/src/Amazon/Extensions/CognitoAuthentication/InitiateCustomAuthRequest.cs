/*
 * Mutable holder for two string dictionaries, both null until a caller assigns them.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Amazon.Extensions.CognitoAuthentication
{
    public class InitiateCustomAuthRequest
    {
        public IDictionary<string, string> AuthParameters { get; set; }
        public IDictionary<string, string> ClientMetadata { get; set; }
    }
}
