namespace Zalsavex.Plugin.Settings
{
    /// <summary>
    /// The environment endpoint overrides a settings file can carry. A null value means
    /// "no override" and is removed from the file on save.
    /// </summary>
    public class SettingsEnvironmentOptions
    {
        public string ApiEndpoint { get; set; }

    public string GrpcEndpoint { get; set; }

    public string GrpcWriteEndpoint { get; set; }

    public string HiveEndpoint { get; set; }

    public string InstallerReleasesRepositoryUrl { get; set; }

    public string NotificationEndpoint { get; set; }

        /// <summary>
        /// Server transport selection.
        /// </summary>
        public string Backend { get; set; }
    }
}
