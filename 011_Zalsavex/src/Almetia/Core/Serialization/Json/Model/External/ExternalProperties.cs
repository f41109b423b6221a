/*
 * Groups optional per-source schema blocks (one common block, five Revit blocks and one Rhino
 * block) as nullable properties, so any mix of them can be present or absent on an object's
 * external properties.
 */
using Almetia.Core.Serialization.Json.Model.External.Common;
using Almetia.Core.Serialization.Json.Model.External.Revit;
using Almetia.Core.Serialization.Json.Model.External.Rhino;

namespace Almetia.Core.Serialization.Json.Model.External;

/// <summary>
/// Has the same member list as ExternalPropertiesJson, but the two types share no base, so a new
/// block added here is not picked up there.
/// </summary>
public sealed class ExternalProperties
{
    public CommonTopLevelAssetSchema? CommonTopLevelAsset { get; set; }
    public RevitObjectBaseSchema? RevitObjectBase { get; set; }
    public RevitSymbolMetadataSchema? RevitSymbolMetadata { get; set; }
    public RevitViewSheetMetadataSchema? RevitViewSheetMetadata { get; set; }
    public RevitViewSheetInstanceMetadataSchema? RevitViewSheetInstanceMetadata { get; set; }
    public RevitViewMetadataSchema? RevitViewMetadata { get; set; }
    public RhinoObjectBaseSchema? RhinoObjectBase { get; set; }
}
