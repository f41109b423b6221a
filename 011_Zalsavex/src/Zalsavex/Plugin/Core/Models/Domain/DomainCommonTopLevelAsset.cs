namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// Marks a top-level asset: the id of the host document it came from, the publishing computer's
/// fingerprint as JSON text, and the model version it was published at.
/// </summary>
public class DomainCommonTopLevelAsset
{
    public string? DocumentId { get; set; }

    public string? Fingerprint { get; set; }

    public int ChangesetVersion { get; set; }
}
