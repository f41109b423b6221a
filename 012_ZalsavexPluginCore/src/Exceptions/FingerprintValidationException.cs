using Zalsavex.Plugin.Core.Models.Metadata;
using Zalsavex.Plugin.Core.Models.Domain;
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    /// <summary>Exception when we detect a model file doesn't match the asset Guid (GUID exists already on the asset w/ different mfp than the file)</summary>
    public class FingerprintValidationException : AssetValidationException
    {
		/// <summary>
		/// Details on where the mfp comparison between file<->asset failed
		/// </summary>
		public FingerprintComparisonResult ComparisonResult { get; }

		/// <summary>
		/// Keeps the comparison details so the caller can report which part of the fingerprint
		/// differed.
		/// </summary>
		public FingerprintValidationException(FingerprintComparisonResult fingerprintComparisonResult, DomainThreeDModelDynamicAsset documentAsset) : base(documentAsset)
        {
			this.ComparisonResult = fingerprintComparisonResult;
		}
    }
}
