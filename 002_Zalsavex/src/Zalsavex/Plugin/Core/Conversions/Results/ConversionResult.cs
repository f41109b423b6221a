/*
 * Base result of a conversion: the Almetia objects produced and the order number copied from the
 * pending conversion. It also carries the design-app flag, the change type, optional artifacts and
 * an asset-clear flag. ChangeResultCollection reads the objects, the design-app flag and the
 * asset-clear flag.
 */
using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Conversions.Results
{
  public class ConversionResult : IConversionResult
  {
    public List<int> OrderNumber { get; private set; }
    public AlmetiaObjects AlmetiaObjects { get; private set; }
    public bool IsDesignAppObject { get; }
    public List<Artifact> Artifacts { get; }
    public bool IsAssetClearConversion { get; }
    public ChangeType ChangeType { get; }

    public ConversionResult(
      List<int> orderNumber,
      AlmetiaObjects almetiaObjects,
      bool isDesignAppObject,
      ChangeType changeType,
      List<Artifact> artifacts = default,
      bool isAssetClearConversion = false)
    {
      // The object collection is checked before anything is stored. An empty collection is still
      // accepted, and ChangeResultCollection.AddInner rejects it unless the result is an
      // IPendingConversionResult.
      almetiaObjects.ThrowIfNull(nameof(almetiaObjects));

      // The list reference is stored as passed and is not copied into a new list.
      OrderNumber = orderNumber;
      AlmetiaObjects = almetiaObjects;
      IsDesignAppObject = isDesignAppObject;
      // Stays null when no artifacts are passed.
      Artifacts = artifacts;

      IsAssetClearConversion = isAssetClearConversion;
      ChangeType = changeType;
    }

    /// <summary>
    /// Wraps one object in a new AlmetiaObjects and delegates to the main constructor.
    /// </summary>
    public ConversionResult(
      List<int> orderNumber,
      IAlmetiaObject almetiaObject,
      bool isDesignAppObject,
      ChangeType changeType,
      List<Artifact> artifacts = default,
      bool isAssetClearConversion = false)
        : this(orderNumber, new AlmetiaObjects(almetiaObject), isDesignAppObject, changeType, artifacts, isAssetClearConversion)
    { }
  }
}
