/*
 * Declares delegate and enum types in the token namespace: callbacks that check a token's type,
 * audiences and replay, signature checks over bytes, and codes for validation failures. Nullable
 * annotations are off here, so reference parameters carry no null contract.
 */
#nullable disable
namespace Microsoft.IdentityModel.Tokens
{
    public delegate string TypeValidator(string type, SecurityToken securityToken, TokenValidationParameters validationParameters);

    internal delegate Microsoft.IdentityModel.Tokens.AudienceValidationResult ValidateAudience(System.Collections.Generic.IEnumerable<string> audiences, Microsoft.IdentityModel.Tokens.SecurityToken securityToken, Microsoft.IdentityModel.Tokens.TokenValidationParameters validationParameters, Microsoft.IdentityModel.Tokens.CallContext callContext);

    internal delegate Microsoft.IdentityModel.Tokens.ReplayValidationResult ValidateTokenReplay(System.DateTime? expirationTime, string securityToken, Microsoft.IdentityModel.Tokens.TokenValidationParameters validationParameters, Microsoft.IdentityModel.Tokens.CallContext callContext);

    public enum ValidationFailure
    {
        None,
        InvalidLifetime,
        InvalidIssuer,
    }

    internal delegate bool VerifyDelegate(byte[] bytes, byte[] signature);

    /// <summary>
    /// Same check as VerifyDelegate but limited to count bytes starting at offset, so a caller can
    /// pass part of a larger buffer.
    /// </summary>
    internal delegate bool VerifyUsingOffsetDelegate(byte[] bytes, int offset, int count, byte[] signature);
}
