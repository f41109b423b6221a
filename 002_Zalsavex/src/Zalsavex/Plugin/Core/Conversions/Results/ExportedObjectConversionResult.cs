using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Conversions.Results;

/// <summary>
/// A conversion result used when a native object is not supported fully by the design application and requires some post-processing like geometry conversion.
/// </summary>
public class ExportedObjectConversionResult : ConversionResult, IPostConvertible
{
  /// <summary>
  /// Each call builds a new one-element list around the single exported object.
  /// </summary>
  public IEnumerable<ExportedObject> ExportedObjects => new List<ExportedObject> { ExportedObject };
  public bool HasPostConvertibles => true;

  public ExportedObject ExportedObject { get; }

  /// <summary>
  /// Starts with no objects. ApplyZalsavexObjects fills them in after geometry export. Until that
  /// happens, ChangeResultCollection rejects this result because it is not pending.
  /// </summary>
  public ExportedObjectConversionResult(List<int> conversionOrder, ExportedObject exportedObject, ChangeType changeType) : base(conversionOrder, new AlmetiaObjects(), true, changeType)
  {
    ExportedObject = exportedObject;
  }

  public ExportedObjectConversionResult(List<int> conversionOrder, IAlmetiaObject almetiaObject, ExportedObject exportedObject, ChangeType changeType) : base(conversionOrder, new AlmetiaObjects(almetiaObject), true, changeType)
  {
    ExportedObject = exportedObject;
  }

  public void ApplyZalsavexObjects(IEnumerable<IAlmetiaObject> zalsavexObjects)
  {
    // An empty set of objects throws, so a successful call always leaves at least one object.
    zalsavexObjects.ThrowIfNullOrEmpty(nameof(zalsavexObjects));
    AlmetiaObjects.AddRange(zalsavexObjects);
  }
}
