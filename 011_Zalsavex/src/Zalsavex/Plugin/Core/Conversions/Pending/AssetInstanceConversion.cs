using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions.Pending;

/// <summary>
/// Represents a pending conversion for an asset instance object, including its name, ID, and parent ID.
/// </summary>
public class AssetInstanceConversion : PendingConversionBase
{
    /// <summary>
    /// Gets the name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the unique identifier for the object.
    /// </summary>
    public Guid ObjectId { get; }

    /// <summary>
    /// Gets the unique identifier of the parent object.
    /// </summary>
    public Guid ParentObjectId { get; }

    /// <summary>
    /// Gets the unique identifier of the referenced asset.
    /// </summary>
    public Guid ReferenceAssetId { get; }

    /// <summary>
    /// Gets the transformation matrix applied to the asset instance.
    /// </summary>
    public double[] TransformationMatrix { get; }

    /// <summary>
    /// Asset instances are never reported as design app objects.
    /// </summary>
    public override bool IsDesignAppObject => false;

    /// <summary>
    /// Gets or sets the source properties.
    /// </summary>
    public DomainSourceProperties? SourceProperties { get; set; }

    public AssetInstanceConversion(
        string name,
        Guid objectId,
        Guid parentObjectId,
        Guid referenceAssetId,
        double[] transformationMatrix,
        string internalId,
        string internalTypeName,
        DomainChangeType changeType)
    : base(internalId, internalTypeName, changeType)
    {
        Name = name;
        ObjectId = objectId;
        ParentObjectId = parentObjectId;
        ReferenceAssetId = referenceAssetId;
        // The matrix array is stored by reference, and its length is not checked here.
        TransformationMatrix = transformationMatrix;
    }
}
