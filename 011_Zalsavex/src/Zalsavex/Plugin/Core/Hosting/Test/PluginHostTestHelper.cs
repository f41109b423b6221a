namespace Zalsavex.Plugin.Core.Hosting.Test
{
    /// <summary>
    /// The stored instance is a plain static field with no synchronization; setting it redirects
    /// PluginHost.Instance until cleared.
    /// </summary>
    internal static class PluginHostTestHelper
    {
        private static IPluginHost pluginHostInstance;

        // Method to set the overridden instance.
        public static void SetTestInstance(IPluginHost testInstance)
        {
            pluginHostInstance = testInstance;
        }

        // Method to clear or reset the overridden instance.
        public static void ClearTestInstance()
        {
            // After this, Instance falls back to the lazy singleton.
            pluginHostInstance = null;
        }

        // Method to get the test instance to be used in the PluginHost.Instance getter.
        public static IPluginHost GetTestInstance()
        {
            return pluginHostInstance;
        }
    }
}
