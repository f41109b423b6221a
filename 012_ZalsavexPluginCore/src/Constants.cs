/*
 * Shared constants for the plugin core. They cover asset name prefixes, a metadata field name,
 * temporary directory and environment variable names, thumbnail widths, per-environment pool and
 * client identifiers, and prebuilt domain values for a disconnected project and an identity
 * transform.
 */
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

public static class Constants
{
    public const string AlmetiaAssetNamePrefixDoc = "almetia:doc/";

    public const string AlmetiaAssetNamePrefix = "almetia:asset/";

    public const long DisconnectedProjectId = 0L;

    public const string DisconnectedProjectName = "";

    public const string MetadataFieldName = "ZalsavexMetadata";

    public const string WindowsTemporaryDirectoryName = "Temp";
    public const string TemporaryDirectoryName = "Zalsavex";

    /// <summary>
    /// Built from DisconnectedProjectId and DisconnectedProjectName, so changing either constant
    /// also changes this single shared instance.
    /// </summary>
    public static readonly DomainProject DisconnectedProject = new()
    {
        ProjectId = DisconnectedProjectId,
        ProjectName = DisconnectedProjectName,
    };

    public const string TelemetryServicePrefix = "almetia-plugins";

    public const string EmptyUser = "(Zalsavex) Unknown Author";

    public const int ThumbnailWidth = 256;

    /// <summary>
    /// Model thumbnails use twice the width of other thumbnails (512 against 256).
    /// </summary>
    public const int ModelThumbnailWidth = 512;

    public const string ProdEnvPoolId = "<prod-user-pool-id>";
    public const string ProdEnvClientId = "<prod-client-id>";

    public const string DevEnvPoolId = "<dev-user-pool-id>";
    public const string DevEnvClientId = "<dev-client-id>";

    public const string StageEnvPoolId = "<stage-user-pool-id>";
    public const string StageEnvClientId = "<stage-client-id>";

    public const string EmptyJson = "{}";

    /// <summary>
    /// Taken once from DomainTransform.Identity when the class is first used, then shared by every
    /// caller.
    /// </summary>
    public static readonly DomainTransform TransformIdentity = DomainTransform.Identity;
    public const string DeprecatedJsonName = "deprecated.json";

    public const string TemporaryDirectoryEnvironmentVariable = "TMP";
}
