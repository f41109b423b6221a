/*
 * Names the outcomes of a fingerprint comparison: match, mismatch, not existing, or none.
 */
namespace Zalsavex.Plugin.Core.Models.Metadata;

public enum FingerprintComparisonResult
{
    Match,
    Mismatch,
    NotExist,
    None,
}
