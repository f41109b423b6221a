/*
 * Shared base for pending conversions. It keeps the internal id and type name, the change type, an
 * order number, optional properties and two flags that derived classes supply or override.
 */
using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Conversions.Pending
{
  public abstract class PendingConversionBase : IPendingConversion
  {
    public abstract bool IsDesignAppObject { get; }

    public string InternalId { get; }
    public string InternalTypeName { get; }
    public ChangeType ChangeType { get; }
    /// <summary>
    /// Starts empty and is settable. Converters copy it into ConversionResult, where
    /// ConversionResultOrderComparer orders results by it.
    /// </summary>
    public List<int> OrderNumber { get; set; } = new List<int>();

    /// <summary>
    /// Only derived classes can set this; otherwise it stays false.
    /// </summary>
    public bool CannotContinue { get; protected set; } = false;

    public Dictionary<string, string>? Properties { get; set; }
    public virtual bool IsAssetClearConversion => false;

    protected PendingConversionBase(
      string internalId,
      string internalTypeName,
      ChangeType changeType)
    {
      // Only values numerically from CreateObject to DeleteObject inclusive are accepted. Anything
      // outside, including an undefined cast value, throws before any property is assigned.
      if (changeType < ChangeType.CreateObject || changeType > ChangeType.DeleteObject)
      {
        throw new ArgumentException("Change type is not supported.", nameof(changeType));
      }

      InternalId = internalId;
      InternalTypeName = internalTypeName;
      ChangeType = changeType;
    }
  }
}
