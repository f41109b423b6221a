namespace Amazon.Util.Internal.PlatformServices
{
    /// <summary>
    /// Reads, writes and removes application settings.
    /// </summary>
    public interface IApplicationSettings
    {
        /// <summary>
        /// Sets the value of a setting
        /// </summary>
        void SetValue(string key, string value, ApplicationSettingsMode mode);

        /// <summary>
        /// Retrieves the setting for the specified key
        /// </summary>
        string GetValue(string key, ApplicationSettingsMode mode);

        /// <summary>
        /// Removes the setting for the specified key
        /// </summary>
        void RemoveValue(string key, ApplicationSettingsMode mode);
    }

    /// <summary>
    /// Enum used to determine which settings bucket an
    /// application settings read or write operation is
    /// concerned with.
    /// </summary>
    public enum ApplicationSettingsMode
    {
        /// <summary>
        /// No mode specified
        /// </summary>
        None,
        /// <summary>
        /// Indicates that a Local settings value will be written
        /// or read from and will not roam across devices on the
        /// network
        /// </summary>
        Local,
        /// <summary>
        /// Indicates that a Roaming settings value will be written
        /// or read from and will roam across devices on the network
        /// </summary>
        Roaming
    }
}
