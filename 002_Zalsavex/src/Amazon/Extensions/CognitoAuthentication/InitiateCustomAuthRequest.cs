using System.Collections.Generic;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Container for the parameters to the initiate authentication.
    /// </summary>
    public class InitiateCustomAuthRequest
    {
        /// <summary>
        /// CUSTOM_AUTH authentication parameters.
        /// </summary>
        public IDictionary<string, string> AuthParameters { get; set; }

        /// <summary>
        /// Client metadata associated with the authentication request.
        /// </summary>
        public IDictionary<string, string> ClientMetadata { get; set; }
    }
}
