using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Zalsavex.Plugin.Core.Hosting;

namespace Zalsavex.Plugin.Core.Utilities;

/// <summary>
/// Provider for generating and storing a persistent computer UUID.
/// </summary>
public static class ComputerUUIDProvider
{
    private const string RegistryPath = @"Software\Zalsavex";
    private const string UUIDValueName = "UUID";
    private const string MutexName = @"Global\ZalsavexUUIDMutex";
    private static readonly SemaphoreSlim semaphore = new(1, 1);
    private static string? cachedUUID;
    private static Mutex? processMutex;
    private static ILogger? logger;

    /// <summary>
    /// Gets a unique identifier (UUID) for this computer.
    /// Generated once at first call, or retrieved from registry if already stored.
    /// </summary>
    /// <returns>A unique identifier for this computer.</returns>
    public static string GetUUID()
    {
        // Return cached value if available
        if (cachedUUID is not null)
            return cachedUUID;

        try
        {
            // Initialize mutex for process-level synchronization
            processMutex = new Mutex(false, MutexName);
            var hasMutexLock = false;
            try
            {
                // Acquire mutex (blocks until available or timeout)
                hasMutexLock = processMutex.WaitOne(TimeSpan.FromSeconds(5));

                if (!hasMutexLock)
                    throw new TimeoutException("Failed to acquire mutex for registry access.");

                // Now acquire in-process lock
                semaphore.Wait();

                // Try to read existing UUID from registry
                using var registryKey = Registry.CurrentUser.OpenSubKey(RegistryPath, true);
                if (registryKey is not null)
                {
                    var existingUUID = registryKey.GetValue(UUIDValueName)?.ToString();
                    if (!string.IsNullOrEmpty(existingUUID))
                    {
                        cachedUUID = existingUUID;
                        return cachedUUID;
                    }
                }

                // Generate new UUID if none exists
                var macAddressMd5= MD5Helper.GetMacAddressMD5();
                if (string.IsNullOrEmpty(macAddressMd5))
                    macAddressMd5 = Guid.NewGuid().ToString();
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                // If the key cannot be created, the value is returned but not cached or stored, so
                // the next call generates again.
                if (key is not null)
                {
                    key.SetValue(UUIDValueName, macAddressMd5);
                    cachedUUID = macAddressMd5;
                }
                return macAddressMd5;
            }
            finally
            {
                if (hasMutexLock)
                    processMutex.ReleaseMutex();

                semaphore.Release();
            }
        }
        catch (Exception ex)
        {
            // The logger is resolved lazily on first failure.
            logger ??= PluginHost.Instance.GetLogger<PluginHost>();
            logger.LogError(ex, "Failed to get or create UUID in registry.");
            // Fallback to a new UUID if registry operation fails
            cachedUUID = Guid.NewGuid().ToString();
            return cachedUUID;
        }
    }
}
