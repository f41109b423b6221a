/*
 * Describes the deletion of a Zalsavex object by object id and parent id. It can mark the deletion
 * as an asset clear and defaults to being a design-app object.
 */
using Almetia.Core.Model;
using System;

namespace Zalsavex.Plugin.Core.Conversions.Pending
{
  public class ZalsavexDeletedObjectConversion : PendingConversionBase
  {
    public Guid ObjectId { get; }
    public Guid ParentObjectId { get; }
    public override bool IsDesignAppObject { get; }
    /// <summary>
    /// Replaces the base's constant false with the isAssetClear constructor argument.
    /// </summary>
    public override bool IsAssetClearConversion { get; }
    public ZalsavexDeletedObjectConversion(Guid objectId, Guid parentObjectId, string internalId, string internalTypeName, ChangeType changeType, bool isAssetClear, bool isDesignAppObject = true) : base(internalId, internalTypeName, changeType)
    {
      ObjectId = objectId;
      ParentObjectId = parentObjectId;
      IsAssetClearConversion = isAssetClear;
      IsDesignAppObject = isDesignAppObject;
    }
  }
}
