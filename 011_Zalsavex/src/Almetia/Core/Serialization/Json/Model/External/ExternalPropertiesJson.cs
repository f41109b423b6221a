/*
 * Holds the same seven nullable schema blocks as ExternalProperties, under the same names and
 * types, as a separate class in the same namespace.
 */
using Almetia.Core.Serialization.Json.Model.External.Common;
using Almetia.Core.Serialization.Json.Model.External.Revit;
using Almetia.Core.Serialization.Json.Model.External.Rhino;

namespace Almetia.Core.Serialization.Json.Model.External;

/// <summary>
/// Has no link to ExternalProperties, so the two member lists must be kept in step by hand.
/// </summary>
public sealed class ExternalPropertiesJson
{
    public CommonTopLevelAssetSchema? CommonTopLevelAsset { get; set; }
    public RevitObjectBaseSchema? RevitObjectBase { get; set; }
    public RevitSymbolMetadataSchema? RevitSymbolMetadata { get; set; }
    public RevitViewSheetMetadataSchema? RevitViewSheetMetadata { get; set; }
    public RevitViewSheetInstanceMetadataSchema? RevitViewSheetInstanceMetadata { get; set; }
    public RevitViewMetadataSchema? RevitViewMetadata { get; set; }
    public RhinoObjectBaseSchema? RhinoObjectBase { get; set; }
}
