/*
 * Asset validation failure that carries a fingerprint comparison result; the asset goes to the
 * base constructor, which checks it with ThrowIfNull before the result is stored.
 */
using Almetia.Core.Model.Assets;
using Zalsavex.Plugin.Core.Models.Metadata;


namespace Zalsavex.Plugin.Core.Exceptions
{
    public class FingerprintValidationException : AssetValidationException
    {
        public FingerprintComparisonResult ComparisonResult { get; }

        public FingerprintValidationException(
            FingerprintComparisonResult fingerprintComparisonResult,
            ThreeDModelDynamicAsset documentAsset
        ) : base(documentAsset)
        {
            ComparisonResult = fingerprintComparisonResult;
        }
    }
}
