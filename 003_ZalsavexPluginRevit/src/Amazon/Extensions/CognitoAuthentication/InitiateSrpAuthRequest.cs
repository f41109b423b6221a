using Amazon.CognitoIdentityProvider;
using System.Collections.Generic;

namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// No property has a default. ClientMetadata stays null unless set, unlike
    /// RespondToCustomChallengeRequest, which starts with an empty dictionary.
    /// </summary>
    public class InitiateSrpAuthRequest
    {
        /// <summary>
        /// The password of the user.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Password for the device.
        /// </summary>
        public string DevicePass { get; set; }

        /// <summary>
        /// Verifier for the device. 
        /// </summary>
        public string DeviceVerifier { get; set; }

        /// <summary>
        /// Key for the device based on the salt provided.
        /// </summary>
        public string DeviceGroupKey { get; set; }

        /// <summary>
        /// Additional state information passed to the UserPool lambdas, in the ClientMetaData parameter
        /// </summary>
        public IDictionary<string, string> ClientMetadata { get; set; }

        /// <summary>
        /// Use CUSTOM_AUTH AuthFlow instead of the standard SRP flow. CloudFormation defines if a user pool supports either one.
        /// </summary>
        public bool IsCustomAuthFlow { get; set; }
    }
}
