/*
 * Holds the inputs for fingerprint validation: a required fingerprint that is null-checked on
 * construction, flags for forcing the check and for checking the path (on by default), and a known
 * modified time.
 */
using System;
using Zalsavex.Plugin.Core.Models.Metadata;

namespace Zalsavex.Plugin.Core.Streaming;

public class FingerprintValidationOptions
{
  public bool CheckFingerprints { get; set; }
  public Fingerprint CurrentFingerprint { get; }
  public bool CheckPath { get; set; } = true;
  public DateTime? ModifiedTimestamp { get; set; }
  public FingerprintValidationOptions(Fingerprint currentFingerprint)
  {
    ValidationExtensions.ThrowIfNull(currentFingerprint);
    CurrentFingerprint = currentFingerprint;
  }
}
