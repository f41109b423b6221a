/*
 * Builds domain source properties from a source ID, system name and optional tags, deriving the ID
 * from asset GUIDs for assets and asset instances.
 */
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions;

public static class SourcePropertiesProvider
{
    public const string RhinoSite = "Rhino";

    public static DomainSourceProperties CreateSourcePropertiesDomain(string sourceId, string sourceSystem, params string[] sourceTags)
    {
        return new DomainSourceProperties
        {
            SourceId = sourceId,
            SourceSystem = sourceSystem,
            SourceTags = sourceTags is { Length: > 0 } ? sourceTags : null
        };
    }

    public static DomainSourceProperties FromTopLevelAssetToDomain(Guid assetId, string sourceSystem, params string[] sourceTags)
    {
        return CreateSourcePropertiesDomain(assetId.ToString(), sourceSystem, sourceTags);
    }

    public static DomainSourceProperties FromTopLevelAssetInstanceToDomain(Guid assetId, Guid boardId, string sourceSystem)
    {
        // The default Guid format gives 36 characters each, so the combined ID is 73 characters:
        // asset ID, hyphen, board ID; the empty tag array leaves SourceTags null.
        return CreateSourcePropertiesDomain($"{assetId}-{boardId}", sourceSystem, []);
    }
}
