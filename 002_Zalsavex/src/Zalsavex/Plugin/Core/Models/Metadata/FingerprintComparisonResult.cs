/*
 * Outcome of comparing fingerprints: match, path mismatch, mismatch, missing, or none.
 */
namespace Zalsavex.Plugin.Core.Models.Metadata
{
    public enum FingerprintComparisonResult
    {
        Match,
        PathNotMatch,
        Mismatch,
        NotExist,
        None
    }
}
