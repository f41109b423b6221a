/*
 * Shared constants for the plugin: asset-name prefixes, the project ID and name used when no
 * project is connected, temporary-directory names and the environment variable used to find them,
 * thumbnail widths, per-environment pool and client identifiers, and JSON defaults. Two static
 * readonly fields build domain objects from these values: a disconnected project and the identity
 * transform.
 */
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

public static class Constants
{
    public const string AlmetiaAssetNamePrefixDoc = "almetia:doc/";
    public const string AlmetiaAssetNamePrefix = "almetia:asset/";

    public const long    DisconnectedProjectId      = 0;
    public const string  DisconnectedProjectName    = "";
    public const string  MetadataFieldName          = "ZalsavexMetadata";
    public const string  WindowsTemporaryDirectoryName = "Temp";
    public const string  TemporaryDirectoryName     = "Zalsavex";
    public const string  TelemetryServicePrefix     = "almetia-plugins";
    public const string  EmptyUser                  = "(Zalsavex) Unknown Author";
    public const int     ThumbnailWidth             = 256;
    public const int     ModelThumbnailWidth        = 512;
    
    public const string ProdEnvPoolId = "<prod-pool-id>";
    public const string ProdEnvClientId = "<prod-client-id>";
        
    public const string DevEnvPoolId = "<dev-pool-id>";
    public const string DevEnvClientId = "<dev-client-id>";
        
    public const string StageEnvPoolId = "<dev-pool-id>";
    public const string StageEnvClientId = "<dev-client-id>";
    public const string EmptyJson = "{}";
    public const string DeprecatedJsonName = "deprecated.json";
    
    public const string  TemporaryDirectoryEnvironmentVariable = "TMP";

    /// <summary>
    /// This is static readonly rather than const because a DomainProject instance cannot be a
    /// compile-time constant. Its ProjectId comes from DisconnectedProjectId, so the two stay in
    /// step.
    /// </summary>
    public static readonly DomainProject DisconnectedProject = new()
    {
        ProjectId = DisconnectedProjectId,
        ProjectName = "",
    };

    public static readonly DomainTransform TransformIdentity = DomainTransform.Identity;
}
