/*
 * Holds the fixed values the plugin shares: asset name prefixes, the project id and name used when
 * no project is connected, an identity transform, the project asset library board, per-environment
 * pool and client ids, and size limits. Everything is a compile-time constant or a static readonly
 * field, so it is set once when the class is first used.
 */
using System;
using Almetia.Core.Model.Math;

namespace Zalsavex.Plugin.Core
{
    /// <summary>
    /// Constants specific to plugin.
    /// </summary>
    public static class Constants
    {
        public const string AlmetiaAssetNamePrefixDoc = "almetia:doc/";
        public const string AlmetiaAssetNamePrefix = "almetia:asset/";

        /// <summary>
        /// A project id of zero stands for a session not tied to any project, paired with
        /// DisconnectedProjectName below.
        /// </summary>
        public const long DisconnectedProjectId = 0;
        /// <summary>
        /// The row-major 4x4 identity matrix, so applying it leaves points unchanged. It is one
        /// shared instance whose inner lists can be changed, so any edit would affect every user of
        /// this field.
        /// </summary>
        public readonly static Transform TransformIdentity = new Transform
        {
            TransformMatrix = new System.Collections.Generic.List<System.Collections.Generic.IList<double>>
            {
                new System.Collections.Generic.List<double> { 1.0, 0.0, 0.0, 0.0 },
                new System.Collections.Generic.List<double> { 0.0, 1.0, 0.0, 0.0 },
                new System.Collections.Generic.List<double> { 0.0, 0.0, 1.0, 0.0 },
                new System.Collections.Generic.List<double> { 0.0, 0.0, 0.0, 1.0 }
            }
        };
        public const string DisconnectedProjectName = "";
        public const string MetadataFieldName = "ZalsavexMetadata";
        public const string TemporaryDirectoryName = "Zalsavex";
        public const string TelemetryServicePrefix = "almetia-plugins";
        public const string EmptyUser = "(Zalsavex) Unknown Author";

        /// <summary>
        /// A fixed id, so the project asset library board can be found by id rather than by name.
        /// </summary>
        public static readonly Guid ProjectAssetLibraryBoardId = new Guid("250BFD95-224A-45E2-BFE2-D29F9D25499D");
        public const string ProjectAssetLibraryBoardName = "Project Asset Library";

        public const string DefaultBoardName = "Default Board";

        /// <summary>
        /// Thumbnail width in pixels.
        /// </summary>
        public const int ThumbnailWidth = 256;

		public const string ProdEnvPoolId = "YOUR_PROD_POOL_ID";
        public const string ProdEnvClientId = "YOUR_PROD_CLIENT_ID";

        public const string DevEnvPoolId = "YOUR_DEV_POOL_ID";
        public const string DevEnvClientId = "YOUR_DEV_CLIENT_ID";

        public const string StageEnvPoolId = "YOUR_DEV_POOL_ID";
        public const string StageEnvClientId = "YOUR_DEV_CLIENT_ID";

        /// <summary>
        /// The JSON text of an empty object.
        /// </summary>
        public const string EmptyJson = "{}";

        public const string DeprecatedJsonName = "deprecated.json";

        public const int MaxPayloadSize = 500_000_000; // 500 MB
    }
}
