namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// Where an asset is used: the asset instances that place it and the boards it appears on.
/// </summary>
public class DomainAssetRelations
{
    public static DomainAssetRelations Empty { get; } = new(Guid.Empty, Array.Empty<Guid>(), Array.Empty<Guid>());

    public DomainAssetRelations(Guid assetId, IReadOnlyList<Guid> instanceIds, IReadOnlyList<Guid> boardIds)
    {
        AssetId = assetId;
        InstanceIds = instanceIds;
        BoardIds = boardIds;
    }

    public Guid AssetId { get; }

    public IReadOnlyList<Guid> InstanceIds { get; }

    public IReadOnlyList<Guid> BoardIds { get; }
}
