/*
 * Extension helpers that read a Rhino document's name, units and objects and turn them into the
 * names, unit settings and conversion options the plugin uses. The unit table below feeds both
 * GetAlmetiaGeometryUnit and GetDocUnits. GetAlmetiaAssetName builds on GetAlmetiaName, which runs
 * the name lookup on the UI thread when called from elsewhere. CreateDocumentConversionOptions
 * starts from GetAlmetiaConversionOptions and then adds the document asset id, name and model
 * references. FindObjectsByLayer walks into block definitions recursively and tags each match with
 * the id of the definition that holds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Rhino.Conversions;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;

using static Rhino.DocObjects.ObjectAttributes;

#nullable disable

namespace Zalsavex.Plugin.Rhino.Extensions;

public static class RhinoDocExtensions
{
    // NOTE: adding new unit requires editing the mapping
    private static readonly BidirectionalDictionary<Unit, UnitSystem> RhinoUnitMapping = new()
    {
        { Unit.Millimeter, UnitSystem.Millimeters },
        { Unit.Mile, UnitSystem.Miles },
        { Unit.Meter, UnitSystem.Meters },
        { Unit.Kilometer, UnitSystem.Kilometers },
        { Unit.Foot, UnitSystem.Feet },
        { Unit.Centimeter, UnitSystem.Centimeters },
        { Unit.Inch, UnitSystem.Inches },
        { Unit.Yard, UnitSystem.Yards },
        { Unit.None, UnitSystem.None }
    };

    public static Unit GetAlmetiaGeometryUnit(this RhinoDoc rhinoDoc)
    {
        try
        {
            // A document in UnitSystem.Feet gives Unit.Foot; CustomUnits has no entry, so if the
            // reverse lookup throws KeyNotFoundException the result is Unit.None.
            return RhinoUnitMapping.GetReverse(rhinoDoc.ModelUnitSystem);
        }
        catch (KeyNotFoundException)
        {
            return Unit.None;
        }
    }

    public static List<Tuple<Guid, RhinoObject>> FindObjectsByLayer(this ObjectTable objectTable, int layerIndex)
    {
        // Each tuple pairs the id of the block definition the object was found in with the object
        // itself; top-level objects carry Guid.Empty.
        List<Tuple<Guid, RhinoObject>> found = [];
        foreach (var item in objectTable)
            ProcessObjectTableItemRecursive(item, layerIndex, found, Guid.Empty);
        return found;
    }

    public static string GetAlmetiaAssetName(this RhinoDoc rhinoDoc,
        string defaultName)
    {
        return $"almetia:doc/{rhinoDoc.GetAlmetiaName(defaultName)}";
    }

    public static string GetAlmetiaName(this RhinoDoc rhinoDoc, string defaultName)
    {
        if (rhinoDoc is null)
            return Resources.UIStrings.Untitled;

        // Off the UI thread the name lookup is posted to the UI thread, and the caller blocks on
        // the event until the delegate has stored its result.
        if (RhinoApp.InvokeRequired)
        {
            var manualResetEvent = new ManualResetEvent(false);
            string result = null;
            RhinoApp.InvokeOnUiThread(() =>
            {
                result = GetDocName(rhinoDoc, defaultName);
                manualResetEvent.Set();
            });
            // Waits at most five seconds; if the delegate has not run by then, result is still
            // null and Untitled is returned.
            manualResetEvent.WaitOne(TimeSpan.FromSeconds(5));
            return result ?? Resources.UIStrings.Untitled;
        }
        return GetDocName(rhinoDoc, defaultName);
    }
    private static string GetDocName(RhinoDoc rhinoDoc, string defaultName)
    {
        // Fallback chain is Name, then Path, then defaultName, and the extension is stripped last;
        // an empty Name with Path "models/part.3dm" gives "part".
        var name = rhinoDoc.Name;
        if (string.IsNullOrWhiteSpace(name))
            name = rhinoDoc.Path;
        if (string.IsNullOrWhiteSpace(name))
            name = defaultName;
        // Strips the extension only after the fallbacks, so a name without a file name part still
        // ends as Untitled below.
        name = Path.GetFileNameWithoutExtension(name);
        if (string.IsNullOrWhiteSpace(name))
            return Resources.UIStrings.Untitled;
        return name;
    }

    public static string GetAlmetiaName(this RhinoObject obj)
    {
        var name = obj.Name;
        if (string.IsNullOrWhiteSpace(name))
            return Resources.UIStrings.Untitled;
        return name;
    }

    public static RhinoConversionOptions GetAlmetiaConversionOptions(this RhinoDoc rhinoDoc, CorePluginOptions corePluginOptions)
    {
        // Bundles units, meshing settings built from the options' MeshQuality, the document's
        // runtime serial number and the backend into one options object.
        var conversionOptions = new RhinoConversionOptions
        {
            Units = GetDocUnits(rhinoDoc),
            MeshingParameters = GetMeshingParameters(corePluginOptions.MeshQuality),
            DocumentRuntimeSerialNumber = rhinoDoc.RuntimeSerialNumber,
            CorePluginOptions = corePluginOptions,
            Backend = corePluginOptions.Backend
        };
        return conversionOptions;
    }

    public static RhinoConversionOptions CreateDocumentConversionOptions(this RhinoDoc rhinoDoc, CorePluginOptions corePluginOptions, Guid documentAssetId, string documentAssetName, IEnumerable<DomainObject> flatSceneState = null)
    {
        var conversionOptions = rhinoDoc.GetAlmetiaConversionOptions(corePluginOptions);
        // The id goes through PersistenceModelIdHelper so it matches the Zalsavex 2 or legacy id
        // form, depending on IsZalsavex2.
        conversionOptions.DocumentAssetId = PersistenceModelIdHelper.ForModelAsset(documentAssetId, conversionOptions.IsZalsavex2);
        conversionOptions.DocumentAssetName = documentAssetName;
        // The scene state is passed on as given and may be null when the caller supplies none.
        conversionOptions.InitializeZalsavex2ModelReferences(flatSceneState);
        return conversionOptions;
    }

    public static UnitSettings GetDocUnits(this RhinoDoc rhinoDoc)
    {
        // With no document both units are meters and no scale factor is passed.
        if (rhinoDoc is null)
            return new(UnitConverter.ToDomain(Unit.Meter), UnitConverter.ToDomain(Unit.Meter));

        var rhinoUnitSystem = rhinoDoc.ModelUnitSystem;
        double unitToMeters;

        // For custom units Rhino reports meters per custom unit, which is already unit-to-meters;
        // e.g. 0.001 meters per custom unit gives 0.001.
        if (rhinoUnitSystem == UnitSystem.CustomUnits && rhinoDoc.GetCustomUnitSystem(true, out string _, out double metersPerCustomUnit))
        {
            unitToMeters = metersPerCustomUnit;
        }
        else
        {
            // UnitScale gives the factor from the document unit to meters; Millimeters gives 0.001
            // and Feet gives 0.3048. Custom units whose definition can't be read also land here.
            unitToMeters = RhinoMath.UnitScale(rhinoUnitSystem, RhinoUnitMapping.Get(Unit.Meter));
        }
        // The first unit is the document's geometry unit, which is None for custom units, so the
        // factor carries the real scale.
        return new(UnitConverter.ToDomain(rhinoDoc.GetAlmetiaGeometryUnit()), UnitConverter.ToDomain(Unit.Meter), unitToMeters);
    }

    private static void ProcessObjectTableItemRecursive(RhinoObject obj, int layerIndex, List<Tuple<Guid, RhinoObject>> found, Guid curGuid)
    {
        if (obj.IsDeleted) return;
        // For a block instance, the definition's objects are searched first under the definition
        // id; the instance itself is then still checked against the layer below.
        if (obj.Geometry is InstanceReferenceGeometry instance)
        {
            var instanceDefinition = obj.Document.InstanceDefinitions.FindId(instance.ParentIdefId);
            // A missing definition returns early, so the instance is not added even when it sits
            // on the layer.
            if (instanceDefinition is null)
                return;
            foreach (var o in instanceDefinition.GetObjects())
                ProcessObjectTableItemRecursive(o, layerIndex, found, instanceDefinition.Id);
        }
        if (obj.Attributes.LayerIndex != layerIndex)
            return;
        found.Add(new(curGuid, obj));
    }

    private static MeshingParameters GetMeshingParameters(double meshQuality)
    {
        // Starts from the render-mesh preset with jagged seams turned on.
        var meshingParameters = MeshingParameters.QualityRenderMesh;
        meshingParameters.JaggedSeams = true;
        // Only values from 0 to 1 replace the preset's relative tolerance; 0.5 is used as is,
        // while 1.5 or -1 keep the preset value.
        if (meshQuality >= 0.0 && meshQuality <= 1.0)
            meshingParameters.RelativeTolerance = meshQuality;
        return meshingParameters;
    }
}
