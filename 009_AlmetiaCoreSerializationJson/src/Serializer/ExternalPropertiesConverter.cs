/*
 * Translates external-source metadata between the core model and its JSON serialization model, in
 * both directions. Each of the seven schema sections is handled on its own. A null section stays
 * null, and a present one becomes a new instance of the other side's schema class, with the same
 * member values assigned one by one. ToCore and ToJson mirror each other field for field, so a
 * round trip keeps every member listed here. A member added to a schema on either side is dropped
 * in both directions until both methods assign it.
 */
using ExternalCommonSchema = Almetia.Core.Model.External.Common.CommonTopLevelAssetSchema;
using ExternalRevitObjectBaseSchema = Almetia.Core.Model.External.Revit.RevitObjectBaseSchema;
using ExternalRevitSymbolMetadataSchema = Almetia.Core.Model.External.Revit.RevitSymbolMetadataSchema;
using ExternalRevitViewMetadataSchema = Almetia.Core.Model.External.Revit.RevitViewMetadataSchema;
using ExternalRevitViewSheetInstanceMetadataSchema = Almetia.Core.Model.External.Revit.RevitViewSheetInstanceMetadataSchema;
using ExternalRevitViewSheetMetadataSchema = Almetia.Core.Model.External.Revit.RevitViewSheetMetadataSchema;
using ExternalRhinoObjectBaseSchema = Almetia.Core.Model.External.Rhino.RhinoObjectBaseSchema;

using ExternalPropertiesCore = Almetia.Core.Model.External.ExternalProperties;

using Almetia.Core.Serialization.Json.Model.External;

using JsonExternalCommonSchema = Almetia.Core.Serialization.Json.Model.External.Common.CommonTopLevelAssetSchema;
using JsonExternalRevitObjectBaseSchema = Almetia.Core.Serialization.Json.Model.External.Revit.RevitObjectBaseSchema;
using JsonExternalRevitSymbolMetadataSchema = Almetia.Core.Serialization.Json.Model.External.Revit.RevitSymbolMetadataSchema;
using JsonExternalRevitViewMetadataSchema = Almetia.Core.Serialization.Json.Model.External.Revit.RevitViewMetadataSchema;
using JsonExternalRevitViewSheetInstanceMetadataSchema = Almetia.Core.Serialization.Json.Model.External.Revit.RevitViewSheetInstanceMetadataSchema;
using JsonExternalRevitViewSheetMetadataSchema = Almetia.Core.Serialization.Json.Model.External.Revit.RevitViewSheetMetadataSchema;
using JsonExternalRhinoObjectBaseSchema = Almetia.Core.Serialization.Json.Model.External.Rhino.RhinoObjectBaseSchema;
namespace Almetia.Core.Serialization.Json.Serializer;

/// <summary>
/// Static and stateless. The core and JSON schema classes share names, so the using aliases keep
/// the two sides apart, and the Json prefix marks the serialization model.
/// </summary>
public static class ExternalPropertiesConverter
{
    /// <summary>
    /// Builds the core form from the serialized form. The argument must not be null, since each
    /// section is read from it without a check; an absent section leaves the matching core section
    /// null, not an empty schema.
    /// </summary>
    public static ExternalPropertiesCore ToCore(ExternalPropertiesJson json)
    {
        // Example: input with only RevitObjectBase set, holding ElementId and Version, yields a
        // core object whose RevitObjectBase carries those two values and whose other six sections
        // are null.
        return new ExternalPropertiesCore
        {
            CommonTopLevelAsset = json.CommonTopLevelAsset is not null
                ? new ExternalCommonSchema { DocumentId = json.CommonTopLevelAsset.DocumentId, Fingerprint = json.CommonTopLevelAsset.Fingerprint }
                : null,

            RevitObjectBase = json.RevitObjectBase is not null
                ? new ExternalRevitObjectBaseSchema { ElementId = json.RevitObjectBase.ElementId, Version = json.RevitObjectBase.Version }
                : null,

            RevitSymbolMetadata = json.RevitSymbolMetadata is not null
                ? new ExternalRevitSymbolMetadataSchema { GeometrySymbolId = json.RevitSymbolMetadata.GeometrySymbolId }
                : null,

            RevitViewSheetMetadata = json.RevitViewSheetMetadata is not null
                ? new ExternalRevitViewSheetMetadataSchema
                {
                    SizeBoardUnits = json.RevitViewSheetMetadata.SizeBoardUnits,
                    ModelToProjectionTransform = json.RevitViewSheetMetadata.ModelToProjectionTransform,
                    ViewDirection = json.RevitViewSheetMetadata.ViewDirection,
                    ViewOutline = json.RevitViewSheetMetadata.ViewOutline
                }
                : null,

            RevitViewSheetInstanceMetadata = json.RevitViewSheetInstanceMetadata is not null
                ? new ExternalRevitViewSheetInstanceMetadataSchema { RowIndex = json.RevitViewSheetInstanceMetadata.RowIndex }
                : null,

            RevitViewMetadata = json.RevitViewMetadata is not null
                ? new ExternalRevitViewMetadataSchema { Categories = json.RevitViewMetadata.Categories, DetailLevel = json.RevitViewMetadata.DetailLevel }
                : null,

            RhinoObjectBase = json.RhinoObjectBase is not null
                ? new ExternalRhinoObjectBaseSchema { RhinoObjectId = json.RhinoObjectBase.RhinoObjectId, Hash = json.RhinoObjectBase.Hash }
                : null,
        };
    }

    /// <summary>
    /// Reverse of ToCore, with the same rules: the core object must not be null, and null sections
    /// stay null. When the result is serialized with the shared options, which skip null members
    /// when writing, absent sections leave no key in the JSON.
    /// </summary>
    public static ExternalPropertiesJson ToJson(ExternalPropertiesCore core)
    {
        // Only the members named in each initializer cross over. For example,
        // RevitViewSheetMetadata carries exactly four: size in board units, the
        // model-to-projection transform, view direction and view outline.
        return new ExternalPropertiesJson
        {
            CommonTopLevelAsset = core.CommonTopLevelAsset is not null
                ? new JsonExternalCommonSchema { DocumentId = core.CommonTopLevelAsset.DocumentId, Fingerprint = core.CommonTopLevelAsset.Fingerprint }
                : null,

            RevitObjectBase = core.RevitObjectBase is not null
                ? new JsonExternalRevitObjectBaseSchema { ElementId = core.RevitObjectBase.ElementId, Version = core.RevitObjectBase.Version }
                : null,

            RevitSymbolMetadata = core.RevitSymbolMetadata is not null
                ? new JsonExternalRevitSymbolMetadataSchema { GeometrySymbolId = core.RevitSymbolMetadata.GeometrySymbolId }
                : null,

            RevitViewSheetMetadata = core.RevitViewSheetMetadata is not null
                ? new JsonExternalRevitViewSheetMetadataSchema
                {
                    SizeBoardUnits = core.RevitViewSheetMetadata.SizeBoardUnits,
                    ModelToProjectionTransform = core.RevitViewSheetMetadata.ModelToProjectionTransform,
                    ViewDirection = core.RevitViewSheetMetadata.ViewDirection,
                    ViewOutline = core.RevitViewSheetMetadata.ViewOutline
                }
                : null,

            RevitViewSheetInstanceMetadata = core.RevitViewSheetInstanceMetadata is not null
                ? new JsonExternalRevitViewSheetInstanceMetadataSchema { RowIndex = core.RevitViewSheetInstanceMetadata.RowIndex }
                : null,

            RevitViewMetadata = core.RevitViewMetadata is not null
                ? new JsonExternalRevitViewMetadataSchema { Categories = core.RevitViewMetadata.Categories, DetailLevel = core.RevitViewMetadata.DetailLevel }
                : null,

            RhinoObjectBase = core.RhinoObjectBase is not null
                ? new JsonExternalRhinoObjectBaseSchema { RhinoObjectId = core.RhinoObjectBase.RhinoObjectId, Hash = core.RhinoObjectBase.Hash }
                : null,
        };
    }
}
