// Stand-in for the AWS Cognito sign-in service: a sign-in or refresh request.
using System.Collections.Generic;

namespace Amazon.CognitoIdentityProvider.Model;

public class InitiateAuthRequest
{
    public AuthFlowType AuthFlow { get; set; }

    public string ClientId { get; set; }

    /// <summary>USERNAME and PASSWORD for <see cref="AuthFlowType.USER_PASSWORD_AUTH"/>, REFRESH_TOKEN for
    /// <see cref="AuthFlowType.REFRESH_TOKEN_AUTH"/>.</summary>
    public Dictionary<string, string> AuthParameters { get; set; } = new Dictionary<string, string>();
}
