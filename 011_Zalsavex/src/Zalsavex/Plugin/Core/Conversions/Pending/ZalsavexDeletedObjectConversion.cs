using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions.Pending;

/// <summary>
/// Represents a pending conversion for a deleted Zalsavex object.
/// </summary>
public class ZalsavexDeletedObjectConversion : PendingConversionBase
{
    /// <summary>
    /// Gets the unique identifier for the object.
    /// </summary>
    public Guid ObjectId { get; }

    /// <summary>
    /// Gets the unique identifier of the parent object.
    /// </summary>
    public Guid ParentObjectId { get; }

    public override bool IsDesignAppObject { get; }

    public override bool IsAssetClearConversion { get; }

    public DomainDocumentAssetReference? ParentModel { get; }

    public DomainObject? DeletedObject { get; }

    public ZalsavexDeletedObjectConversion(
        Guid objectId,
        Guid parentObjectId,
        string internalId,
        string internalTypeName,
        bool isAssetClear,
        bool isDesignAppObject = true,
        DomainDocumentAssetReference? parentModel = null,
        DomainObject? deletedObject = null)
    : base(internalId, internalTypeName, DomainChangeType.Delete)
    {
        ObjectId = objectId;
        ParentObjectId = parentObjectId;
        // Both flags are set per instance, unlike other pending types, which fix them per class.
        IsAssetClearConversion = isAssetClear;
        IsDesignAppObject = isDesignAppObject;
        ParentModel = parentModel;
        DeletedObject = deletedObject;
    }
}
