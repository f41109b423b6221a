using Zalsavex.Plugin.Core.Models.Metadata;

namespace Zalsavex.Plugin.Core.Streaming;

/// <summary>
/// Configuration options for fingerprint validation during streaming.
/// </summary>
public class FingerprintValidationOptions
{
    /// <summary>
    /// Gets or sets whether to validate fingerprints before streaming.
    /// Default is false.
    /// </summary>
    public bool CheckFingerprints { get; set; } = false;

    /// <summary>
    /// Gets the current fingerprint calculated by the application.
    /// </summary>
    public Fingerprint CurrentFingerprint { get; }

    /// <summary>
    /// Gets or sets the modified timestamp of the Target 3D Model to validate against.
    /// This should be read from the target asset before streaming starts.
    /// </summary>
    public DateTime? ModifiedTimestamp { get; set; }

    /// <inheritdoc cref="FingerprintValidationOptions(bool,Fingerprint)" />
    public FingerprintValidationOptions(Fingerprint currentFingerprint)
        : this(false, currentFingerprint)
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="FingerprintValidationOptions"/>.
    /// </summary>
    /// <param name="checkFingerprints">Whether to validate fingerprints before streaming.</param>
    /// <param name="currentFingerprint">The current fingerprint provided by the source application.</param>
    public FingerprintValidationOptions(bool checkFingerprints, Fingerprint currentFingerprint)
    {
        // Validated here because the property is get-only and cannot be set afterwards.
        currentFingerprint.ThrowIfNull(nameof(currentFingerprint));
        CheckFingerprints = checkFingerprints;
        CurrentFingerprint = currentFingerprint;
    }
}
