// Stand-in for two result types of Microsoft.IdentityModel.Tokens that no served version of the
// package makes public; only the internal validation delegates beside this file name them.
namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// What an audience validator returns.
    /// </summary>
    internal sealed class AudienceValidationResult
    {
    }

    /// <summary>
    /// What a token replay validator returns.
    /// </summary>
    internal sealed class ReplayValidationResult
    {
    }
}
