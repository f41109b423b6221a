// ReSharper disable once CheckNamespace
namespace Amazon.Extensions.CognitoAuthentication
{
    /// <summary>
    /// Two plain settable strings, a session identifier and a new password, with no validation.
    /// </summary>
    public class RespondToNewPasswordRequiredRequest
    {
        public string SessionID { get; set; }
        public string NewPassword { get; set; }
    }
}
