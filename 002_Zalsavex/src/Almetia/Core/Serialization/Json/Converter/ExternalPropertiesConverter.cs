/*
 * Maps external properties between the core and JSON models in both directions, covering six
 * sections: a common top-level asset, Revit object, symbol, view-sheet and view-sheet-instance
 * metadata, and a Rhino object. Each section is copied field by field when it is present and left
 * null when it is absent. Sections are independent, so any combination may be set. The two methods
 * mirror each other, so a section or field added to the schemas has to be added in both places, or
 * it is silently dropped on one side of a round trip.
 */
using System;
using Almetia.Core.Model.External;
using CoreModel = Almetia.Core.Model.External;
using JsonModel = Almetia.Core.Serialization.Json.Model.External;

namespace Almetia.Core.Serialization.Json.Converter
{
    /// <summary>
    /// Used by ChangeConverter when a JSON object carries ExternalProperties.
    /// </summary>
    public static class ExternalPropertiesConverter
    {
        /// <summary>
        /// A null argument returns null, so callers need no null check of their own. The JSON
        /// schema types are written fully qualified because both namespaces define classes with the
        /// same names.
        /// </summary>
        public static JsonModel.ExternalProperties Convert(CoreModel.ExternalProperties core)
        {
            if (core == null) return null;

            // Field values are assigned directly. For view-sheet metadata that means size,
            // transform, direction and outline are all carried over together.
            return new JsonModel.ExternalProperties
            {
                CommonTopLevelAsset = core.CommonTopLevelAsset == null ? null : new Json.Model.External.Common.CommonTopLevelAssetSchema
                {
                    DocumentId = core.CommonTopLevelAsset.DocumentId,
                    Fingerprint = core.CommonTopLevelAsset.Fingerprint
                },
                RevitObjectBase = core.RevitObjectBase == null ? null : new Json.Model.External.Revit.RevitObjectBaseSchema
                {
                    ElementId = core.RevitObjectBase.ElementId,
                    Version = core.RevitObjectBase.Version
                },
                RevitSymbolMetadata = core.RevitSymbolMetadata == null ? null : new Json.Model.External.Revit.RevitSymbolMetadataSchema
                {
                    GeometrySymbolId = core.RevitSymbolMetadata.GeometrySymbolId
                },
                RevitViewSheetMetadata = core.RevitViewSheetMetadata == null ? null : new Json.Model.External.Revit.RevitViewSheetMetadataSchema
                {
                    SizeBoardUnits = core.RevitViewSheetMetadata.SizeBoardUnits,
                    ModelToProjectionTransform = core.RevitViewSheetMetadata.ModelToProjectionTransform,
                    ViewDirection = core.RevitViewSheetMetadata.ViewDirection,
                    ViewOutline = core.RevitViewSheetMetadata.ViewOutline
                },
                RevitViewSheetInstanceMetadata = core.RevitViewSheetInstanceMetadata == null ? null : new Json.Model.External.Revit.RevitViewSheetInstanceMetadataSchema
                {
                    RowIndex = core.RevitViewSheetInstanceMetadata.RowIndex
                },
                RhinoObjectBase = core.RhinoObjectBase == null ? null : new Json.Model.External.Rhino.RhinoObjectBaseSchema
                {
                    RhinoObjectId = core.RhinoObjectBase.RhinoObjectId,
                    Hash = core.RhinoObjectBase.Hash
                }
            };
        }

        /// <summary>
        /// This is the inverse of the method above, and null returns null again. Assigning the
        /// fully qualified core schema types avoids ambiguity with the JSON ones.
        /// </summary>
        public static CoreModel.ExternalProperties Convert(JsonModel.ExternalProperties json)
        {
            if (json == null) return null;

            // A JSON payload that has, for example, only RhinoObjectBase set yields core
            // properties in which the other five sections are null.
            return new CoreModel.ExternalProperties
            {
                CommonTopLevelAsset = json.CommonTopLevelAsset == null ? null : new Almetia.Core.Model.External.Common.CommonTopLevelAssetSchema
                {
                    DocumentId = json.CommonTopLevelAsset.DocumentId,
                    Fingerprint = json.CommonTopLevelAsset.Fingerprint
                },
                RevitObjectBase = json.RevitObjectBase == null ? null : new Almetia.Core.Model.External.Revit.RevitObjectBaseSchema
                {
                    ElementId = json.RevitObjectBase.ElementId,
                    Version = json.RevitObjectBase.Version
                },
                RevitSymbolMetadata = json.RevitSymbolMetadata == null ? null : new Almetia.Core.Model.External.Revit.RevitSymbolMetadataSchema
                {
                    GeometrySymbolId = json.RevitSymbolMetadata.GeometrySymbolId
                },
                RevitViewSheetMetadata = json.RevitViewSheetMetadata == null ? null : new Almetia.Core.Model.External.Revit.RevitViewSheetMetadataSchema
                {
                    SizeBoardUnits = json.RevitViewSheetMetadata.SizeBoardUnits,
                    ModelToProjectionTransform = json.RevitViewSheetMetadata.ModelToProjectionTransform,
                    ViewDirection = json.RevitViewSheetMetadata.ViewDirection,
                    ViewOutline = json.RevitViewSheetMetadata.ViewOutline
                },
                RevitViewSheetInstanceMetadata = json.RevitViewSheetInstanceMetadata == null ? null : new Almetia.Core.Model.External.Revit.RevitViewSheetInstanceMetadataSchema
                {
                    RowIndex = json.RevitViewSheetInstanceMetadata.RowIndex
                },
                RhinoObjectBase = json.RhinoObjectBase == null ? null : new Almetia.Core.Model.External.Rhino.RhinoObjectBaseSchema
                {
                    RhinoObjectId = json.RhinoObjectBase.RhinoObjectId,
                    Hash = json.RhinoObjectBase.Hash
                }
            };
        }
    }
}
