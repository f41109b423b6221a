using System.Collections.Generic;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Defines the CUSTOM_AUTH_FLOW request object.
    /// </summary>
    public class InitiateCustomAuthRequest
    {
        /// <summary>
        /// Parameters to give to the InitiateAuth Lambda.
        /// </summary>
        public IDictionary<string, string> AuthParameters { get; set; }

        /// <summary>
        /// Additional state information that is passed to the UserPool's Lambdas, in the ClientMetaData parameter
        /// </summary>
        public IDictionary<string, string> ClientMetadata { get; set; }
    }
}
