using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Amazon.Extensions.CognitoAuthentication
{
    // ReSharper disable once ClassNeverInstantiated.Global
    // ReSharper disable once StyleCop.SA1402
    public class RespondToCustomChallengeRequest
    {
        /// <summary>
        /// ChallengeParameters stays null unless set, while ClientMetadata starts empty.
        /// </summary>
        public IDictionary<string, string> ChallengeParameters { get; set; }
        public IDictionary<string, string> ClientMetadata { get; set; } = new Dictionary<string, string>();
        public string SessionID { get; set; }
    }
}
