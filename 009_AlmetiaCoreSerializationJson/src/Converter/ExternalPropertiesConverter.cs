/*
 * Translates external properties between the core model and the JSON model in both directions, one
 * property group at a time. The two Convert overloads mirror each other: each maps a null input to
 * null and otherwise builds a new container whose seven schema slots are filled from the matching
 * source slots. A slot that is null in the source stays null in the result, and a present slot is
 * rebuilt as the target side's schema type with its fields assigned one by one. A new field or
 * schema group has to be added to both overloads, or it is dropped when data crosses in that
 * direction.
 */
using Almetia.Core.Model.External;

namespace Almetia.Core.Serialization.Json.Converter
{
    /// <summary>
    /// Holds no state; which overload runs is chosen by the static type of the argument, so a bare
    /// null literal matches both overloads and has to be cast to one of the two ExternalProperties
    /// types.
    /// </summary>
    public static class ExternalPropertiesConverter
    {
        /// <summary>
        /// Converts a <see cref="Almetia.Core.Model.External.ExternalProperties"/>.
        /// </summary>
        /// <param name="core">The instance to convert; <see langword="null" /> is allowed.</param>
        public static Serialization.Json.Model.External.ExternalProperties Convert(ExternalProperties core)
        {
            // A missing container yields no JSON object at all, rather than an empty one with
            // every slot null.
            if (core is null)
                return null;

            // Each slot is tested on its own, so a core object carrying only RhinoObjectBase
            // produces a JSON object whose other six slots are null; scalar and nested values such
            // as ViewOutline or Categories are assigned as they are, with no conversion or
            // validation.
            return new Serialization.Json.Model.External.ExternalProperties
            {
                CommonTopLevelAsset = core.CommonTopLevelAsset is null
                ? null
                : new Serialization.Json.Model.External.Common.CommonTopLevelAssetSchema()
                {
                    DocumentId = core.CommonTopLevelAsset.DocumentId,
                    Fingerprint = core.CommonTopLevelAsset.Fingerprint
                },
                RevitObjectBase = core.RevitObjectBase is null
                    ? null
                    : new Serialization.Json.Model.External.Revit.RevitObjectBaseSchema()
                    {
                        ElementId = core.RevitObjectBase.ElementId,
                        Version = core.RevitObjectBase.Version
                    },
                RevitSymbolMetadata = core.RevitSymbolMetadata is null
                    ? null
                    : new Serialization.Json.Model.External.Revit.RevitSymbolMetadataSchema()
                    {
                        GeometrySymbolId = core.RevitSymbolMetadata.GeometrySymbolId
                    },
                RevitViewSheetMetadata = core.RevitViewSheetMetadata is null
                    ? null
                    : new Serialization.Json.Model.External.Revit.RevitViewSheetMetadataSchema()
                    {
                        SizeBoardUnits = core.RevitViewSheetMetadata.SizeBoardUnits,
                        ModelToProjectionTransform = core.RevitViewSheetMetadata.ModelToProjectionTransform,
                        ViewDirection = core.RevitViewSheetMetadata.ViewDirection,
                        ViewOutline = core.RevitViewSheetMetadata.ViewOutline
                    },
                RevitViewSheetInstanceMetadata = core.RevitViewSheetInstanceMetadata is null
                    ? null
                    : new Serialization.Json.Model.External.Revit.RevitViewSheetInstanceMetadataSchema()
                    {
                        RowIndex = core.RevitViewSheetInstanceMetadata.RowIndex
                    },
                RevitViewMetadata = core.RevitViewMetadata is null
                    ? null
                    : new Serialization.Json.Model.External.Revit.RevitViewMetadataSchema()
                    {
                        Categories = core.RevitViewMetadata.Categories,
                        DetailLevel = core.RevitViewMetadata.DetailLevel
                    },
                RhinoObjectBase = core.RhinoObjectBase is null
                    ? null
                    : new Serialization.Json.Model.External.Rhino.RhinoObjectBaseSchema()
                    {
                        RhinoObjectId = core.RhinoObjectBase.RhinoObjectId,
                        Hash = core.RhinoObjectBase.Hash
                    }
            };
        }

        /// <summary>
        /// Converts a <see cref="Almetia.Core.Serialization.Json.Model.External.ExternalProperties"/>.
        /// </summary>
        /// <param name="json">The instance to convert; <see langword="null" /> is allowed.</param>
        public static ExternalProperties Convert(Serialization.Json.Model.External.ExternalProperties json)
        {
            // Null JSON input gives null, matching the reverse direction, so a missing container
            // stays missing across a round trip.
            if (json is null)
                return null;

            // Builds the core container slot by slot in the same way as the forward overload, so
            // converting core to JSON and back keeps the same set of present and absent schema
            // groups as long as both overloads list identical fields; for example,
            // RevitViewSheetMetadata with its four fields set comes back with the same four
            // fields.
            return new ExternalProperties
            {
                CommonTopLevelAsset = json.CommonTopLevelAsset is null
                ? null
                : new Almetia.Core.Model.External.Common.CommonTopLevelAssetSchema()
                {
                    DocumentId = json.CommonTopLevelAsset.DocumentId,
                    Fingerprint = json.CommonTopLevelAsset.Fingerprint
                },
                RevitObjectBase = json.RevitObjectBase is null
                    ? null
                    : new Almetia.Core.Model.External.Revit.RevitObjectBaseSchema()
                    {
                        ElementId = json.RevitObjectBase.ElementId,
                        Version = json.RevitObjectBase.Version
                    },
                RevitSymbolMetadata = json.RevitSymbolMetadata is null
                    ? null
                    : new Almetia.Core.Model.External.Revit.RevitSymbolMetadataSchema()
                    {
                        GeometrySymbolId = json.RevitSymbolMetadata.GeometrySymbolId
                    },
                RevitViewSheetMetadata = json.RevitViewSheetMetadata is null
                    ? null
                    : new Almetia.Core.Model.External.Revit.RevitViewSheetMetadataSchema()
                    {
                        SizeBoardUnits = json.RevitViewSheetMetadata.SizeBoardUnits,
                        ModelToProjectionTransform = json.RevitViewSheetMetadata.ModelToProjectionTransform,
                        ViewDirection = json.RevitViewSheetMetadata.ViewDirection,
                        ViewOutline = json.RevitViewSheetMetadata.ViewOutline
                    },
                RevitViewSheetInstanceMetadata = json.RevitViewSheetInstanceMetadata is null
                    ? null
                    : new Almetia.Core.Model.External.Revit.RevitViewSheetInstanceMetadataSchema()
                    {
                        RowIndex = json.RevitViewSheetInstanceMetadata.RowIndex
                    },
                RevitViewMetadata = json.RevitViewMetadata is null
                    ? null
                    : new Almetia.Core.Model.External.Revit.RevitViewMetadataSchema()
                    {
                        Categories = json.RevitViewMetadata.Categories,
                        DetailLevel = json.RevitViewMetadata.DetailLevel
                    },
                RhinoObjectBase = json.RhinoObjectBase is null
                    ? null
                    : new Almetia.Core.Model.External.Rhino.RhinoObjectBaseSchema()
                    {
                        RhinoObjectId = json.RhinoObjectBase.RhinoObjectId,
                        Hash = json.RhinoObjectBase.Hash
                    }
            };
        }
    }
}
