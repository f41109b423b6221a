/*
 * Holds the keys for reading plugin settings: section names, service endpoint entries, a backend
 * selector and two option names.
 */
namespace Zalsavex.Plugin.Settings
{
    public static class SettingsKeys
    {
        public const string Core = "Core";

        public const string Revit = "Revit";

        public const string ApiEndpoint = "ApiEndpoint";

        public const string GrpcEndpoint = "GrpcEndpoint";

        public const string GrpcWriteEndpoint = "GrpcWriteEndpoint";

        public const string HiveEndpoint = "HiveEndpoint";

        public const string InstallerReleasesRepositoryUrl = "InstallerReleasesRepositoryUrl";

        public const string NotificationEndpoint = "NotificationEndpoint";

        public const string Backend = "Backend";

        public const string PublishRoomBoundaries = "PublishRoomBoundaries";

        /// <summary>
        /// These are stored values, not key names, and by their names they go with the Backend key;
        /// compare against the constants, never the literal strings.
        /// </summary>
        public const string BackendReview = "Zalsavex1";
        public const string BackendDesign = "Zalsavex2";

        public const string NativeGeometryExport = "NativeGeometryExport";
    }
}
