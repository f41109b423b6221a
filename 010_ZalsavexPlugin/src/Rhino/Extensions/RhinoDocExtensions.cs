/*
 * Extension methods that turn a Rhino document's state into plugin terms: units through a two-way
 * map plus a scale to meters, display names with fallbacks read on the UI thread, conversion
 * options, and a layer search that descends into block definitions.
 * CreateDocumentConversionOptions builds on GetAlmetiaConversionOptions, which draws on
 * GetDocUnits and GetMeshingParameters. The static unit map is the only shared state.
 */
using System.IO;
using System.Threading;
using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Rhino.Conversions;
using Zalsavex.Plugin.Resources;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using CoreUnitSettings = Zalsavex.Plugin.Core.UnitSettings;
using Zalsavex.Plugin.Core.Models.Domain;
using CoreUnitConverter = Zalsavex.Plugin.Core.Transport.Converters.UnitConverter;

namespace Zalsavex.Plugin.Rhino.Extensions;

public static class RhinoDocExtensions
{
  /// <summary>
  /// Two-way map between Almetia units and Rhino unit systems. Get turns a Unit into a UnitSystem
  /// and GetReverse turns a UnitSystem back into a Unit, with Undefined paired to None; CustomUnits
  /// has no entry.
  /// </summary>
  private static readonly BidirectionalDictionary<Unit, UnitSystem> RhinoUnitMapping = new BidirectionalDictionary<Unit, UnitSystem>
  {
    { Unit.MillimetersMetric, UnitSystem.Millimeters},
    { Unit.MilesImperial, UnitSystem.Miles},
    { Unit.MetersMetric, UnitSystem.Meters},
    { Unit.KilometersMetric, UnitSystem.Kilometers},
    { Unit.FoortsImperial, UnitSystem.Feet},
    { Unit.CentimetersMetric, UnitSystem.Centimeters},
    { Unit.InchesImperial, UnitSystem.Inches},
    { Unit.YardsImperial, UnitSystem.Yards},
    { Unit.Undefined, UnitSystem.None}
  };

  public static Unit GetAlmetiaGeometryUnit(this RhinoDoc rhinoDoc)
  {
    try
    {
      // If the reverse lookup throws KeyNotFoundException for a system with no entry, such as
      // CustomUnits, the catch returns Undefined.
      return RhinoUnitMapping.GetReverse(rhinoDoc.ModelUnitSystem);
    }
    catch (KeyNotFoundException)
    {
      return Unit.Undefined;
    }
  }

  public static List<Tuple<Guid, RhinoObject>> FindObjectsByLayer(this ObjectTable objectTable, int layerIndex)
  {
    var found = new List<Tuple<Guid, RhinoObject>>();

    foreach (var item in objectTable)
    {
      // Top-level objects start with Guid.Empty as their parent id; only objects found inside
      // block definitions get a definition id.
      ProcessObjectTableItemRecursive(item, layerIndex, found, Guid.Empty);
    }

    return found;
  }

  /// <summary>
  /// For a document named ring, this gives almetia:doc/ring.
  /// </summary>
  public static string GetAlmetiaAssetName(this RhinoDoc rhinoDoc, string defaultName) => $"almetia:doc/{rhinoDoc.GetAlmetiaName(defaultName)}";

  public static string GetAlmetiaName(this RhinoDoc rhinoDoc, string defaultName)
  {
    if (rhinoDoc == null)
    {
      return UIStrings.Untitled;
    }

    // Document name must be requested on the UI thread. Wait a max of 5 seconds.
    if (RhinoApp.InvokeRequired)
    {
      var mre = new ManualResetEvent(false);
      string result = null;
      RhinoApp.InvokeOnUiThread(() =>
      {
        result = GetDocName(rhinoDoc, defaultName);
        mre.Set();
      });
      // The result of WaitOne is ignored. If the delegate has not run by the timeout, result is
      // still null and Untitled is returned.
      mre.WaitOne(TimeSpan.FromSeconds(5));
      return result ?? UIStrings.Untitled;
    }

    return GetDocName(rhinoDoc, defaultName);
  }

  private static string GetDocName(RhinoDoc rhinoDoc, string defaultName)
  {
    // The name falls back from Name to Path to defaultName, then loses its folder and extension,
    // so models/ring.3dm becomes ring.
    string name = rhinoDoc.Name;
    if (string.IsNullOrWhiteSpace(name))
    {
      name = rhinoDoc.Path;
    }

    if (string.IsNullOrWhiteSpace(name))
    {
      name = defaultName;
    }

    name = Path.GetFileNameWithoutExtension(name);

    // A name that is only an extension, such as .3dm, strips to empty and ends here.
    if (string.IsNullOrWhiteSpace(name))
    {
      return UIStrings.Untitled;
    }

    return name;
  }

  public static string GetAlmetiaName(this RhinoObject obj)
  {
    if (string.IsNullOrWhiteSpace(obj.Name))
    {
      return UIStrings.Untitled;
    }

    return obj.Name;
  }

  public static RhinoConversionOptions GetAlmetiaConversionOptions(this RhinoDoc rhinoDoc, CorePluginOptions corePluginOptions)
  {
    return new RhinoConversionOptions
    {
      Units = GetDocUnits(rhinoDoc),
      MeshingParameters = GetMeshingParameters(corePluginOptions.MeshQuality),
      DocumentRuntimeSerialNumber = rhinoDoc.RuntimeSerialNumber,
      CorePluginOptions = corePluginOptions,
      Backend = corePluginOptions.Backend
    };
  }

  public static RhinoConversionOptions CreateDocumentConversionOptions(
    this RhinoDoc rhinoDoc,
    CorePluginOptions corePluginOptions,
    Guid documentAssetId,
    string documentAssetName,
    IEnumerable<DomainObject> flatSceneState = null)
  {
    RhinoConversionOptions rhinoConversionOptions = rhinoDoc.GetAlmetiaConversionOptions(corePluginOptions);
    // The stored id depends on IsZalsavex2, which the options already have from the backend, so the
    // options must be built first.
    rhinoConversionOptions.DocumentAssetId = PersistenceModelIdHelper.ForModelAsset(
      documentAssetId,
      rhinoConversionOptions.IsZalsavex2);
    rhinoConversionOptions.DocumentAssetName = documentAssetName;
    rhinoConversionOptions.InitializeZalsavex2ModelReferences(flatSceneState);
    return rhinoConversionOptions;
  }

  public static CoreUnitSettings GetDocUnits(this RhinoDoc rhinoDoc)
  {
    // Without a document, both units are meters and no scale argument is passed.
    if (rhinoDoc == null)
    {
      return new CoreUnitSettings(
        CoreUnitConverter.ToDomain(Unit.MetersMetric),
        CoreUnitConverter.ToDomain(Unit.MetersMetric));
    }

    double num;
    // Custom units report meters per custom unit, which is already the scale to meters. For example,
    // 0.25 meters per unit gives a scale of 0.25.
    if (rhinoDoc.ModelUnitSystem == UnitSystem.CustomUnits && rhinoDoc.GetCustomUnitSystem(true, out var _, out double metersPerCustomUnit))
    {
      num = metersPerCustomUnit;
    }
    else
    {
      // UnitScale from the model system to meters gives the factor to meters, for example 0.001
      // for millimeters. This branch is also taken when custom units are set but
      // GetCustomUnitSystem returns false.
      num = RhinoMath.UnitScale(rhinoDoc.ModelUnitSystem, RhinoUnitMapping.Get(Unit.MetersMetric));
    }
    return new CoreUnitSettings(
      CoreUnitConverter.ToDomain(rhinoDoc.GetAlmetiaGeometryUnit()),
      CoreUnitConverter.ToDomain(Unit.MetersMetric), num);
  }

  private static void ProcessObjectTableItemRecursive(RhinoObject obj, int layerIndex, List<Tuple<Guid, RhinoObject>> found, Guid curGuid)
  {
    // A deleted object is skipped together with any block contents below it.
    if (obj.IsDeleted)
    {
      return;
    }

    // A block instance recurses into its definition's objects and tags each one with the
    // definition id, so nested blocks tag their contents with the innermost definition id.
    // Processing then continues, so the instance itself is also added if it sits on the layer.
    if (obj.Geometry is InstanceReferenceGeometry instanceObject)
    {
      var instanceDef = obj.Document.InstanceDefinitions.FindId(instanceObject.ParentIdefId);
      if (instanceDef == null)
      {
        // When no definition is found, the instance itself is never checked against the layer.
        return;
      }

      foreach (var childObject in instanceDef.GetObjects())
      {
        ProcessObjectTableItemRecursive(childObject, layerIndex, found, instanceDef.Id);
      }
    }

    if (obj.Attributes.LayerIndex != layerIndex)
    {
      return;
    }

    found.Add(new Tuple<Guid, RhinoObject>(curGuid, obj));
  }

  private static MeshingParameters GetMeshingParameters(double meshQuality)
  {
    var meshingParameters = MeshingParameters.QualityRenderMesh;
    meshingParameters.JaggedSeams = true;

    // Only values from 0 to 1 are applied; 1.5, for example, leaves the preset's relative
    // tolerance in place.
    if (meshQuality >= 0.0 && meshQuality <= 1.0)
    {
      meshingParameters.RelativeTolerance = meshQuality;
    }

    return meshingParameters;
  }
}
