using Amazon.CognitoIdentityProvider;
using System.Collections.Generic;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Carries only the password and metadata. It has no device fields and no custom-flow switch,
    /// and ClientMetadata is null unless set.
    /// </summary>
    public class InitiateAdminNoSrpAuthRequest
    {
        /// <summary>
        /// The password of the user.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Additional state information that is passed to the UserPool's Lambdas, in the ClientMetaData parameter
        /// </summary>
        public IDictionary<string, string> ClientMetadata { get; set; }
    }
}
