/*
 * Translates external-system metadata between the core domain model and its JSON serialization
 * model, in both directions. The top-level object holds seven optional schema blocks: one common
 * asset block, five Revit blocks and one Rhino block. Each present block is rebuilt as a new
 * instance of the matching type on the other side, with its fields assigned one to one. The two
 * Convert overloads mirror each other, so a field added to any schema must be added to both to
 * survive a round trip from core to JSON and back.
 */
using System;
using Almetia.Core.Serialization.Json.Model.External;
using Almetia.Core.Serialization.Json.Model.External.Common;
using Almetia.Core.Serialization.Json.Model.External.Revit;
using Almetia.Core.Serialization.Json.Model.External.Rhino;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class ExternalPropertiesConverter
    {
        /// <summary>
        /// Builds the JSON form from the core form. A null argument returns null rather than an
        /// empty object, so callers can pass an absent block straight through.
        /// </summary>
        public static ExternalProperties Convert(Core.Model.External.ExternalProperties core) 
        {
            if (core == null) return null;
            
            // Each block is guarded separately, so a null block on the source stays null on the
            // result. An object carrying only Revit blocks therefore yields a null Rhino block,
            // and no block is ever replaced by an empty instance.
            return new ExternalProperties()
            {
                CommonTopLevelAsset = core.CommonTopLevelAsset == null ? null : new CommonTopLevelAssetSchema
                {
                    DocumentId = core.CommonTopLevelAsset.DocumentId,
                    Fingerprint = core.CommonTopLevelAsset.Fingerprint
                },
                RevitObjectBase = core.RevitObjectBase == null ? null : new RevitObjectBaseSchema
                {
                    ElementId = core.RevitObjectBase.ElementId,
                    Version = core.RevitObjectBase.Version
                },
                RevitSymbolMetadata = core.RevitSymbolMetadata == null ? null : new RevitSymbolMetadataSchema
                {
                    GeometrySymbolId = core.RevitSymbolMetadata.GeometrySymbolId
                },
                RevitViewSheetMetadata = core.RevitViewSheetMetadata == null ? null : new RevitViewSheetMetadataSchema
                {
                    SizeBoardUnits = core.RevitViewSheetMetadata.SizeBoardUnits,
                    ModelToProjectionTransform = core.RevitViewSheetMetadata.ModelToProjectionTransform,
                    ViewDirection = core.RevitViewSheetMetadata.ViewDirection,
                    ViewOutline = core.RevitViewSheetMetadata.ViewOutline
                },
                RevitViewSheetInstanceMetadata = core.RevitViewSheetInstanceMetadata == null ? null : new RevitViewSheetInstanceMetadataSchema
                {
                    RowIndex = core.RevitViewSheetInstanceMetadata.RowIndex
                },
                RevitViewMetadata = core.RevitViewMetadata == null ? null : new RevitViewMetadataSchema
                {
                    Categories = core.RevitViewMetadata.Categories,
                    DetailLevel = core.RevitViewMetadata.DetailLevel
                },
                RhinoObjectBase = core.RhinoObjectBase == null ? null : new RhinoObjectBaseSchema
                {
                    RhinoObjectId = core.RhinoObjectBase.RhinoObjectId,
                    Hash = core.RhinoObjectBase.Hash
                }
            };
        }
        
        /// <summary>
        /// Inverse of the overload above, building the core form from the JSON form with the same
        /// null rules. Field values are assigned as they are, with no validation or conversion
        /// between the two sides.
        /// </summary>
        public static Core.Model.External.ExternalProperties Convert(ExternalProperties json) 
        {
            if (json == null) return null;
            
            // Core types are written out fully qualified here because the JSON schema types
            // imported at the top of the file share their short names.
            return new Core.Model.External.ExternalProperties()
            {
                CommonTopLevelAsset = json.CommonTopLevelAsset == null ? null : new Core.Model.External.Common.CommonTopLevelAssetSchema
                {
                    DocumentId = json.CommonTopLevelAsset.DocumentId,
                    Fingerprint = json.CommonTopLevelAsset.Fingerprint
                },
                RevitObjectBase = json.RevitObjectBase == null ? null : new Core.Model.External.Revit.RevitObjectBaseSchema
                {
                    ElementId = json.RevitObjectBase.ElementId,
                    Version = json.RevitObjectBase.Version
                },
                RevitSymbolMetadata = json.RevitSymbolMetadata == null ? null : new Core.Model.External.Revit.RevitSymbolMetadataSchema
                {
                    GeometrySymbolId = json.RevitSymbolMetadata.GeometrySymbolId
                },
                RevitViewSheetMetadata = json.RevitViewSheetMetadata == null ? null : new Core.Model.External.Revit.RevitViewSheetMetadataSchema
                {
                    SizeBoardUnits = json.RevitViewSheetMetadata.SizeBoardUnits,
                    ModelToProjectionTransform = json.RevitViewSheetMetadata.ModelToProjectionTransform,
                    ViewDirection = json.RevitViewSheetMetadata.ViewDirection,
                    ViewOutline = json.RevitViewSheetMetadata.ViewOutline
                },
                RevitViewSheetInstanceMetadata = json.RevitViewSheetInstanceMetadata == null ? null : new Core.Model.External.Revit.RevitViewSheetInstanceMetadataSchema
                {
                    RowIndex = json.RevitViewSheetInstanceMetadata.RowIndex
                },
                RevitViewMetadata = json.RevitViewMetadata == null ? null : new Core.Model.External.Revit.RevitViewMetadataSchema
                {
                    Categories = json.RevitViewMetadata.Categories,
                    DetailLevel = json.RevitViewMetadata.DetailLevel
                },
                RhinoObjectBase = json.RhinoObjectBase == null ? null : new Core.Model.External.Rhino.RhinoObjectBaseSchema
                {
                    RhinoObjectId = json.RhinoObjectBase.RhinoObjectId,
                    Hash = json.RhinoObjectBase.Hash
                }
            };
        }
    }
}
