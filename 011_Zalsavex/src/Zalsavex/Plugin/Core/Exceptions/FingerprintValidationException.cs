/*
 * Asset validation exception that also carries a fingerprint comparison result. The base
 * constructor still throws when the document asset is null.
 */
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Metadata;

namespace Zalsavex.Plugin.Core.Exceptions;

public class FingerprintValidationException : AssetValidationException
{
    public FingerprintComparisonResult ComparisonResult { get; }

    public FingerprintValidationException(FingerprintComparisonResult fingerprintComparisonResult, DomainThreeDModelDynamicAsset documentAsset)
        : base(documentAsset)
    {
        ComparisonResult = fingerprintComparisonResult;
    }
}
