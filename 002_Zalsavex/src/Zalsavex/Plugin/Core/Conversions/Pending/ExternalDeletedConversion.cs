/*
 * Describes the deletion of an object known by an external id and id type under a given parent.
 * ExternalDeletedConverter turns it into an ExternalDeletedObject.
 */
using Almetia.Core.Model;
using System;

namespace Zalsavex.Plugin.Core.Conversions.Pending
{
  public class ExternalDeletedConversion : PendingConversionBase
  {
    public string ExternalId { get; }
    public ExternalIdType ExternalIdType { get; }
    public Guid ParentObjectId { get; }
    public override bool IsDesignAppObject { get; }

    /// <summary>
    /// isDesignAppObject defaults to true. The changeType given here is checked by the base
    /// constructor, but the converter still reports DeleteObject.
    /// </summary>
    public ExternalDeletedConversion(string externalId, ExternalIdType externalIdType, Guid parentObjectId, string internalId, string internalTypeName, ChangeType changeType, bool isDesignAppObject = true) : base(internalId, internalTypeName, changeType)
    {
      ExternalIdType = externalIdType;
      ParentObjectId = parentObjectId;
      ExternalId = externalId;
      IsDesignAppObject = isDesignAppObject;
    }
  }
}
