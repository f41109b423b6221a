/*
 * Holds the input for building an asset instance: the name, the object and parent ids, the id of
 * the referenced asset and a transform. It also holds the identity and change type kept by
 * PendingConversionBase. AssetInstanceConverter reads these values.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Math;
using System;

namespace Zalsavex.Plugin.Core.Conversions.Pending
{
  public class AssetInstanceConversion : PendingConversionBase
  {
    public string Name { get; }
    public Guid ObjectId { get; }
    public Guid ParentObjectId { get; }
    public Guid ReferenceAssetId { get; }
    /// <summary>
    /// May be null; AssetInstanceConverter then uses the identity transform.
    /// </summary>
    public Transform Transform { get; }

    /// <summary>
    /// Results built from this conversion are never counted in
    /// ChangeResultCollection.DesignAppObjectsCount.
    /// </summary>
    public override bool IsDesignAppObject => false;

    public AssetInstanceConversion(
      string name,
      Guid objectId,
      Guid parentObjectId,
      Guid referenceAssetId,
      Transform transform,
      string internalId,
      string internalTypeName,
      ChangeType changeType) : base(internalId, internalTypeName, changeType)
    {
      Name = name;
      ObjectId = objectId;
      ParentObjectId = parentObjectId;
      ReferenceAssetId = referenceAssetId;
      Transform = transform;
    }
  }
}
