using Almetia.Core.Model.Assets;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Metadata;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Utilities
{
	// Fingerprint helper class.
	// It provides methods for getting the fingerprints
	// comparing them and validating fingerprints.
	public static class FingerprintHelper
	{
		// Gets fingerprint from path
		// Uses UUID of the computer as computer information.
		// This is must have for working zalsavex files
		public static Fingerprint GetFingerprint(string path)
		{
			path.ThrowIfNullOrWhiteSpace(nameof(path));

			// Path holds the Base64 MD5 of the path string, not the path itself. MacAddress is
			// filled from ComputerUUIDProvider.
			var fingerprint = new Fingerprint()
			{
				Path = MD5Helper.ToMD5(path),
				MacAddress = ComputerUUIDProvider.GetUUID(),
			};

			return fingerprint;
		}

		// Compares two fingerprints and returns enum
		// results can be derived from FingerprintComparisonResult enum
		public static FingerprintComparisonResult Match(Fingerprint firstFingerprint, Fingerprint secondFingerprint, bool comparePaths)
		{
			firstFingerprint.ThrowIfNull(nameof(firstFingerprint));
			secondFingerprint.ThrowIfNull(nameof(secondFingerprint));

			// The machine check runs first, so another machine gives Mismatch even when the paths
			// differ as well.
			if (firstFingerprint.MacAddress != secondFingerprint.MacAddress)
			{
				 return FingerprintComparisonResult.Mismatch;
			}

			// Without comparePaths, two fingerprints from the same machine always give Match.
			if (comparePaths && (firstFingerprint.Path != secondFingerprint.Path))
			{
				return FingerprintComparisonResult.PathNotMatch;
			}

			return FingerprintComparisonResult.Match;
		}

		// Validates fingerprints is valid. If fingerprint not match
		// it throws exception.
		// Paths are only compared when comparePaths is set.
		public static void ValidateFingerprintsOrThrow(ThreeDModelDynamicAsset asset, Fingerprint currentFingerprint, bool comparePaths)
		{
			Fingerprint assetFingerprint = asset.GetFingerprint();

			// An asset with no stored fingerprint passes without any check.
			if (assetFingerprint == null) return;

			var fingerprintMatchResult = Match(assetFingerprint, currentFingerprint, comparePaths);
			// Both failing results throw, and the exception carries the result so callers can tell
			// them apart.
			if(fingerprintMatchResult == FingerprintComparisonResult.PathNotMatch ||
				fingerprintMatchResult == FingerprintComparisonResult.Mismatch)
			{
				throw new FingerprintValidationException(fingerprintMatchResult, asset);
			}
		}

		// Validates document id is valid. If id not match
		// it throws exception.
		public static void ValidateDocumentIdOrThrow(ThreeDModelDynamicAsset targetAsset, System.Guid currentDocumentId)
		{
			if (!targetAsset.HasDocumentId(currentDocumentId))
			{
				throw new DocumentIdValidationException(targetAsset, targetAsset.GetDocumentId(), currentDocumentId);
			}
		}
	}
}
