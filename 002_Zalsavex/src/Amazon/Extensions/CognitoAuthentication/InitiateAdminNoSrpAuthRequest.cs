using System.Collections.Generic;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Container for the parameters to the initiate admin authentication non-SRP flow.
    /// </summary>
    public class InitiateAdminNoSrpAuthRequest
    {
        /// <summary>
        /// User password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Client metadata associated with the authentication request.
        /// </summary>
        public IDictionary<string, string> ClientMetadata { get; set; }

    }
}
