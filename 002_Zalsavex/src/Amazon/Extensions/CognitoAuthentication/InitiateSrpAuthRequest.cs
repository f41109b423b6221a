using System.Collections.Generic;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Container for the parameters to the initiate authentication SRP flow.
    /// </summary>
    public class InitiateSrpAuthRequest
    {
        /// <summary>
        /// User password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Device password.
        /// </summary>
        public string DevicePass { get; set; }

        /// <summary>
        /// Device verifier.
        /// </summary>
        public string DeviceVerifier { get; set; }

        /// <summary>
        /// Device group key.
        /// </summary>
        public string DeviceGroupKey { get; set; }

        /// <summary>
        /// Client metadata associated with the authentication request.
        /// </summary>
        public IDictionary<string, string> ClientMetadata { get; set; }

        /// <summary>
        /// Is custom flow, this is for internal use only
        /// </summary>
        public bool IsCustomAuthFlow { get; set; }
    }
}
