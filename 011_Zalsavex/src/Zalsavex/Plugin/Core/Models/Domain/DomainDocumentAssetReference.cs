namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A shared, settable pointer to the model asset that owns a group of objects. The target may be
/// filled in after the objects that point at it were created.
/// </summary>
public class DomainDocumentAssetReference
{
    public DomainThreeDModelDynamicAsset? Target { get; set; }

    public bool HasValue => Target is not null;
}
