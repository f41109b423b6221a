/*
 * Persists installer state as JSON in an apps.json file inside a given directory. ReadFrom and
 * SaveTo do the file I/O, and every other method reads the file, changes or inspects one part,
 * then writes it back, so each update rewrites the whole file. A missing, blank or unparsable file
 * reads as null. The getters turn that null into null or false, and the setters replace it with a
 * fresh configuration.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Installer.Common.AppsManager.Json;
using System;
using System.IO;
using System.Text.Json;

namespace Zalsavex.Plugin.Installer.Common.AppsManager
{
    public sealed class AppsManagerConfiguration
    {
        public static AppsConfiguration? ReadFrom(string path, ILogger? logger = null)
        {
            string filePath = Path.Combine(path, "apps.json");
            // A missing file becomes an empty string, which the blank check below turns into a
            // null result without any parse attempt.
            string textData = File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;
            if (string.IsNullOrWhiteSpace(textData) == false)
            {
                try
                {
                    // A file holding the JSON literal null also yields null here.
                    return JsonSerializer.Deserialize<AppsConfiguration>(textData);
                }
                catch (Exception e)
                {
                    if (logger is not null)
                    {
                        logger.LogError(e, "Failed to read config.");
                    }
                }
            }

            return null;
        }

        public static void SaveTo(AppsConfiguration appsConfiguration, string path)
        {
            var data = JsonSerializer.Serialize(appsConfiguration);
            File.WriteAllText(Path.Combine(path, "apps.json"), data);
        }

        public static void UpdateCurrentAppsPath(string path, string version, string currentAppsPath)
        {
            var appsConfiguration = ReadFrom(path);
            // With no readable file, a new configuration starts with IsMoveAppsRequested false; no
            // logger is passed here, so parse failures go unlogged.
            appsConfiguration ??= new AppsConfiguration();
            appsConfiguration.Current = new AppsVersion
            {
                Version = version,
                Path = currentAppsPath
            };
            SaveTo(appsConfiguration, path);
        }

        public static string? GetCurrentAppsPath(string path)
        {
            var appsConfiguration = ReadFrom(path);
            return appsConfiguration?.Current?.Path;
        }

        public static void SetIsMoveAppsRequested(string path, bool isMoveAppsRequested, string version, string appsVersionedPath)
        {
            var appsConfiguration = ReadFrom(path);
            appsConfiguration ??= new AppsConfiguration();
            appsConfiguration.IsMoveAppsRequested = isMoveAppsRequested;
            // Setting the move flag also replaces Current, so this one call records both the flag
            // and the versioned path.
            appsConfiguration.Current = new AppsVersion
            {
                Version = version,
                Path = appsVersionedPath
            };
            SaveTo(appsConfiguration, path);
        }

        public static bool IsMoveAppsRequested(string path)
        {
            var appsConfiguration = ReadFrom(path);
            return appsConfiguration?.IsMoveAppsRequested ?? false;
        }
    }
}
