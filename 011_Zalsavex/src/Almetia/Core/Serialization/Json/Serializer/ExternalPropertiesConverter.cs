/*
 * Converts external-source metadata between the JSON-model ExternalPropertiesJson and the core
 * ExternalProperties, in both directions. There are seven optional schemas: common top-level
 * asset, Revit object base, symbol, view sheet, view sheet instance and view metadata, and Rhino
 * object base. Each one is rebuilt as the matching class on the other side when present and left
 * null when absent. The two methods assign the same members in mirror order, so a round trip keeps
 * every member they assign.
 */
using Almetia.Core.Model.External;
using Almetia.Core.Model.External.Common;
using Almetia.Core.Model.External.Revit;
using Almetia.Core.Model.External.Rhino;

namespace Almetia.Core.Serialization.Json.Serializer
{
    public static class ExternalPropertiesConverter
    {
        /// <summary>
        /// The argument must not be null, since its members are read directly and a null json
        /// throws NullReferenceException. An input whose seven schemas are all null gives a result
        /// whose seven schemas are all null.
        /// </summary>
        public static ExternalProperties ToCore(Model.External.ExternalPropertiesJson json)
        {
            // New schema objects are built because the core and JSON-model schema classes are
            // separate types with matching member names, and each member is assigned straight
            // across with no conversion. A member added to a schema class must be assigned here
            // and in ToJson, or it is dropped on conversion.
            var core = new ExternalProperties
            {
                CommonTopLevelAsset = json.CommonTopLevelAsset is not null
                    ? new CommonTopLevelAssetSchema { DocumentId = json.CommonTopLevelAsset.DocumentId, Fingerprint = json.CommonTopLevelAsset.Fingerprint }
                    : null,
                RevitObjectBase = json.RevitObjectBase is not null
                    ? new RevitObjectBaseSchema { ElementId = json.RevitObjectBase.ElementId, Version = json.RevitObjectBase.Version }
                    : null,
                RevitSymbolMetadata = json.RevitSymbolMetadata is not null
                    ? new RevitSymbolMetadataSchema { GeometrySymbolId = json.RevitSymbolMetadata.GeometrySymbolId }
                    : null,
                RevitViewSheetMetadata = json.RevitViewSheetMetadata is not null
                    ? new RevitViewSheetMetadataSchema { SizeBoardUnits = json.RevitViewSheetMetadata.SizeBoardUnits, ModelToProjectionTransform = json.RevitViewSheetMetadata.ModelToProjectionTransform, ViewDirection = json.RevitViewSheetMetadata.ViewDirection, ViewOutline = json.RevitViewSheetMetadata.ViewOutline }
                    : null,
                RevitViewSheetInstanceMetadata = json.RevitViewSheetInstanceMetadata is not null
                    ? new RevitViewSheetInstanceMetadataSchema { RowIndex = json.RevitViewSheetInstanceMetadata.RowIndex }
                    : null,
                RevitViewMetadata = json.RevitViewMetadata is not null
                    ? new RevitViewMetadataSchema { Categories = json.RevitViewMetadata.Categories, DetailLevel = json.RevitViewMetadata.DetailLevel }
                    : null,
                RhinoObjectBase = json.RhinoObjectBase is not null
                    ? new RhinoObjectBaseSchema { RhinoObjectId = json.RhinoObjectBase.RhinoObjectId, Hash = json.RhinoObjectBase.Hash }
                    : null
            };

            return core;
        }

        /// <summary>
        /// Inverse of ToCore under the same rule: core must not be null. Each present schema
        /// becomes a new JSON-model schema, and absent ones stay null.
        /// </summary>
        public static Model.External.ExternalPropertiesJson ToJson(ExternalProperties core)
        {
            // The Model.External prefix resolves to the JSON-model schema classes. They share
            // simple names with the core classes brought in by the using directives above.
            var json = new Model.External.ExternalPropertiesJson
            {
                CommonTopLevelAsset = core.CommonTopLevelAsset is not null
                    ? new Model.External.Common.CommonTopLevelAssetSchema { DocumentId = core.CommonTopLevelAsset.DocumentId, Fingerprint = core.CommonTopLevelAsset.Fingerprint }
                    : null,
                RevitObjectBase = core.RevitObjectBase is not null
                    ? new Model.External.Revit.RevitObjectBaseSchema { ElementId = core.RevitObjectBase.ElementId, Version = core.RevitObjectBase.Version }
                    : null,
                RevitSymbolMetadata = core.RevitSymbolMetadata is not null
                    ? new Model.External.Revit.RevitSymbolMetadataSchema { GeometrySymbolId = core.RevitSymbolMetadata.GeometrySymbolId }
                    : null,
                RevitViewSheetMetadata = core.RevitViewSheetMetadata is not null
                    ? new Model.External.Revit.RevitViewSheetMetadataSchema { SizeBoardUnits = core.RevitViewSheetMetadata.SizeBoardUnits, ModelToProjectionTransform = core.RevitViewSheetMetadata.ModelToProjectionTransform, ViewDirection = core.RevitViewSheetMetadata.ViewDirection, ViewOutline = core.RevitViewSheetMetadata.ViewOutline }
                    : null,
                RevitViewSheetInstanceMetadata = core.RevitViewSheetInstanceMetadata is not null
                    ? new Model.External.Revit.RevitViewSheetInstanceMetadataSchema { RowIndex = core.RevitViewSheetInstanceMetadata.RowIndex }
                    : null,
                RevitViewMetadata = core.RevitViewMetadata is not null
                    ? new Model.External.Revit.RevitViewMetadataSchema { Categories = core.RevitViewMetadata.Categories, DetailLevel = core.RevitViewMetadata.DetailLevel }
                    : null,
                RhinoObjectBase = core.RhinoObjectBase is not null
                    ? new Model.External.Rhino.RhinoObjectBaseSchema { RhinoObjectId = core.RhinoObjectBase.RhinoObjectId, Hash = core.RhinoObjectBase.Hash }
                    : null
            };

            return json;
        }
    }
}
