/*
 * Finds the per-machine settings files of the Revit, Rhino and other plugins, and loads each one
 * into a SettingsFileInfo. That object keeps the parsed JSON root together with typed copies of
 * the Core endpoint values and two Revit flags. Find gathers paths from a LocalApplicationData
 * folder, the Revit add-in folders and the Rhino registry entries, then calls Load on each path.
 * Apply and ApplyAll copy a preset's options onto loaded files and then call Save. Save writes the
 * typed values back into the same root and serializes the whole document, so every other key is
 * written out as it was read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Zalsavex.Plugin.Settings
{
    /// <summary>
    /// An editable copy of one <c>*-settings.json</c> file -- the raw document plus the
    /// host it belongs to and where it lives on disk. Mutating <see cref="Root"/> and
    /// calling <see cref="SettingsFiles.Save"/> writes the edits back without disturbing
    /// any setting the editor doesn't know about.
    /// </summary>
    public class SettingsFileInfo
    {
        /// <summary>
        /// Stores the arguments as given; Load passes the typed values it read from root, so they
        /// start out consistent with the document.
        /// </summary>
        public SettingsFileInfo(
            SettingsHost host,
            string location,
            SettingsEnvironmentOptions environmentOptions,
            bool? publishRoomBoundaries,
            bool? nativeGeometryExport,
            JsonObject root)
        {
            Host = host;
            Location = location;
            EnvironmentOptions = environmentOptions;
            PublishRoomBoundaries = publishRoomBoundaries;
            NativeGeometryExport = nativeGeometryExport;
            // Root is kept by reference: Save writes the typed values into this same object and
            // serializes it, so after Save it mirrors the file on disk.
            Root = root;
        }

    /// <summary>
    /// Host decides whether Save writes the Revit flags at all, and ResolveHost derives it from the
    /// file name alone.
    /// </summary>
    public SettingsHost Host { get; }

    /// <summary>
    /// The full path that Save overwrites and from which Load derived Host.
    /// </summary>
    public string Location { get; }

        /// <summary>
        /// Get-only, but the object is mutable: Apply overwrites its fields in place through
        /// CopyOptions instead of replacing it.
        /// </summary>
        public SettingsEnvironmentOptions EnvironmentOptions { get; }

        /// <summary>Revit's room-boundary publish flag. Null when the file has no such
        /// setting in its <c>Revit</c> section.</summary>
        public bool? PublishRoomBoundaries { get; set; }

        /// <summary>
        /// Revit's native geometry export flag. Null when the file has no such
        /// setting in its <c>Revit</c> section.
        /// </summary>
        public bool? NativeGeometryExport { get; set; }

        public JsonObject Root { get; }
    }

    /// <summary>
    /// Locating and editing the settings files the plugins read on startup. Per-machine
    /// overrides live in <c>*-settings.json</c> files: under <c>%LOCALAPPDATA%\ZalsavexPlugins</c>,
    /// in each Revit version's add-in folder, and next to the Rhino plugin found through
    /// its registry entry.
    ///
    /// <para>The settings are stored as a raw <see cref="JsonObject"/>: the editor reads and
    /// writes the environment-options section, while every other setting rides through
    /// untouched on save.</para>
    /// </summary>
    public static class SettingsFiles
    {
        private const string ZalsavexPluginsFolderName = "ZalsavexPlugins";
        private const string RevitAddinsRelativePath = @"Autodesk\Revit\Addins";
        private const string RevitDevPluginFolderName = "Zalsavex";
        private const string RevitSettingsFileName = "revit-settings.json";
        private const string RhinoSettingsFileName = "rhino-settings.json";
        private const string GrasshopperSettingsFileName = "grasshopper-settings.json";
        private const string DynamoSettingsFileName = "dynamo-settings.json";
        /// <summary>
        /// Matches any host's file name, so the recursive search under the LocalApplicationData
        /// folder can return files that ResolveHost maps to Generic.
        /// </summary>
        private const string SettingsFileSearchPattern = "*-settings.json";
        private const string RhinoPluginGuid = "4011e1c4-e614-4c56-b45c-25303c5bf01b";
        /// <summary>
        /// The {0} placeholder takes a major version from RhinoVersions; for example, 8 gives a key
        /// ending in Rhinoceros\8.0\Plug-Ins\ followed by the plugin GUID.
        /// </summary>
        private const string RhinoHkcuPlugInsPath = @"HKEY_CURRENT_USER\Software\McNeel\Rhinoceros\{0}.0\Plug-Ins\" + RhinoPluginGuid;
        private const string RhinoHklmPlugInsPath = @"HKEY_LOCAL_MACHINE\Software\McNeel\Rhinoceros\{0}.0\Plug-Ins\" + RhinoPluginGuid;
        /// <summary>
        /// Only these major versions are probed in the registry; any other installed version is not
        /// found.
        /// </summary>
        private static readonly int[] RhinoVersions = { 7, 8, 9 };
        /// <summary>
        /// Save uses this, so a compact file is rewritten with indentation.
        /// </summary>
        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Every settings file reachable from a default install, across all supported
        /// hosts. Multiple Revit versions installed each get an entry.
        /// </summary>
        public static IReadOnlyList<SettingsFileInfo> Find()
        {
            // Each path is loaded immediately, so a missing, unparsable or non-object file throws
            // out of Find and no list is returned.
            var results = new List<SettingsFileInfo>();
            // FindPaths returns a HashSet, so the order of the returned list is not defined.
            foreach (var path in FindPaths())
            {
                results.Add(Load(path));
            }

            return results;
        }

        /// <summary>Reads a settings file into an editable copy -- the recognized section plus the raw document.</summary>
        public static SettingsFileInfo Load(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Settings file was not found.", path);
            }

            // Parse yields null for a literal JSON null, and the as-cast yields null for an array,
            // string or number root; both cases reach the exception below.
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (root == null)
            {
                throw new InvalidOperationException($"Settings file '{path}' is empty or is not a JSON object.");
            }

            // The typed values are read once, here; later edits to Root do not refresh them, and
            // Save overwrites the matching keys from them.
            var environmentOptions = ReadEnvironmentOptions(root);
            var publishRoomBoundaries = ReadRevitFlag(root, "PublishRoomBoundaries");
            var nativeGeometryExport = ReadRevitFlag(root, "NativeGeometryExport");
            return new SettingsFileInfo(ResolveHost(path), path, environmentOptions, publishRoomBoundaries, nativeGeometryExport, root);
        }

        /// <summary>Writes an edited copy back, preserving every setting the editor doesn't expose.</summary>
        public static void Save(SettingsFileInfo info)
        {
            // Typed values go into Root first and then the whole document is serialized, so keys
            // the editor never read, including unknown sections, are written back as they were
            // parsed.
            WriteEnvironmentOptions(info.Root, info.EnvironmentOptions);
            // A null flag or a non-Revit host leaves the Revit section untouched, unlike the Core
            // endpoints, where null removes the key.
            WriteRevitFlag(info.Host, info.Root, "PublishRoomBoundaries", info.PublishRoomBoundaries);
            WriteRevitFlag(info.Host, info.Root, "NativeGeometryExport", info.NativeGeometryExport);
            File.WriteAllText(info.Location, info.Root.ToJsonString(WriteOptions));
        }

        /// <summary>
        /// Overwrites a settings file's environment options with a preset and, when the file
        /// belongs to Revit, records the room-boundary publish flag and, if given, the native
        /// geometry export flag.
        /// </summary>
        public static void Apply(SettingsFileInfo info, SettingsPreset preset, bool publishRoomBoundaries, bool? nativeGeometryExport = null)
        {
            // Copies every endpoint except InstallerReleasesRepositoryUrl, which
            // WriteEnvironmentOptions keeps from the file; a null in the preset removes that key
            // on save.
            CopyOptions(preset.Options, info.EnvironmentOptions);
            // The flags are set only for files named revit-settings.json; files for other hosts
            // still get the new endpoints and are saved.
            if (info.Host == SettingsHost.Revit)
            {
                // publishRoomBoundaries is always written for Revit files, while a null
                // nativeGeometryExport keeps whatever value the file already had.
                info.PublishRoomBoundaries = publishRoomBoundaries;
                if (nativeGeometryExport.HasValue)
                {
                    info.NativeGeometryExport = nativeGeometryExport;
                }
            }

            Save(info);
        }

        /// <summary>Applies a preset to every settings file found, and returns the files it touched.</summary>
        public static IReadOnlyList<SettingsFileInfo> ApplyAll(SettingsPreset preset, bool publishRoomBoundaries, bool? nativeGeometryExport = null)
        {
            // All files are loaded before any is written, so a Load failure leaves every file
            // untouched, while a Save failure partway through leaves the earlier files already
            // changed.
            var files = Find();
            foreach (var info in files)
            {
                Apply(info, preset, publishRoomBoundaries, nativeGeometryExport);
            }

            // Returns the loaded objects, whose typed fields and Root now hold the applied values.
            return files;
        }

        private static HashSet<string> FindPaths()
        {
            // Counts a path reached by more than one route only once, such as two Rhino versions
            // registered to the same folder, and treats letter case as equal.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddZalsavexPluginsSettings(result);
            AddRevitDevSettings(result);
            AddRhinoRegistrySettings(result);
            return result;
        }

        private static void AddZalsavexPluginsSettings(HashSet<string> result)
        {
            var zalsavexPluginsPath = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                ZalsavexPluginsFolderName);

            // A missing folder just means this source contributes no files; it is not an error.
            if (!Directory.Exists(zalsavexPluginsPath))
            {
                return;
            }

            // Searches every subfolder too, and accepts any *-settings.json file, not only the
            // four names ResolveHost knows.
            foreach (var path in Directory.GetFiles(zalsavexPluginsPath, SettingsFileSearchPattern, SearchOption.AllDirectories))
            {
                result.Add(path);
            }
        }

        private static void AddRevitDevSettings(HashSet<string> result)
        {
            var addinRoot = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                RevitAddinsRelativePath);

            if (!Directory.Exists(addinRoot))
            {
                return;
            }

            // Each immediate subfolder of Addins is treated as a version folder, e.g.
            // Addins\<version>\Zalsavex\revit-settings.json, and is added only if that file
            // exists.
            foreach (var versionDir in Directory.GetDirectories(addinRoot))
            {
                var candidate = Path.Combine(versionDir, RevitDevPluginFolderName, RevitSettingsFileName);
                if (File.Exists(candidate))
                {
                    result.Add(candidate);
                }
            }
        }

        private static void AddRhinoRegistrySettings(HashSet<string> result)
        {
            foreach (var version in RhinoVersions)
            {
                // Null when neither registry hive names an existing plugin file for this version.
                var dllPath = TryGetRhinoPluginDllPath(version);
                if (dllPath == null)
                {
                    continue;
                }

                // The settings file is looked for beside the plugin file itself, not in a Rhino
                // install folder.
                var dllDir = Path.GetDirectoryName(dllPath);
                if (string.IsNullOrEmpty(dllDir))
                {
                    continue;
                }

                var candidate = Path.Combine(dllDir, RhinoSettingsFileName);
                if (File.Exists(candidate))
                {
                    result.Add(candidate);
                }
            }
        }

        // The per-user registration is checked first, then the per-machine one.
        private static string TryGetRhinoPluginDllPath(int version)
        {
            return TryReadRhinoPluginFileName(string.Format(RhinoHkcuPlugInsPath, version))
                ?? TryReadRhinoPluginFileName(string.Format(RhinoHklmPlugInsPath, version));
        }

        private static string TryReadRhinoPluginFileName(string pluginRootKey)
        {
            // Registry.GetValue returns null when the key is missing, so the pattern match fails
            // and the nested PlugIn subkey is tried next; a value naming a file that no longer
            // exists is skipped too.
            if (Registry.GetValue(pluginRootKey, "FileName", null) is string direct && File.Exists(direct))
            {
                return direct;
            }

            if (Registry.GetValue(pluginRootKey + @"\PlugIn", "FileName", null) is string nested && File.Exists(nested))
            {
                return nested;
            }

            return null;
        }

        private static SettingsHost ResolveHost(string path)
        {
            var fileName = Path.GetFileName(path);
            // Names are matched exactly, ignoring case; anything else, e.g. foo-settings.json,
            // becomes Generic and so never gets Revit flags written.
            if (fileName.Equals(RevitSettingsFileName, StringComparison.OrdinalIgnoreCase))
            {
                return SettingsHost.Revit;
            }

            if (fileName.Equals(RhinoSettingsFileName, StringComparison.OrdinalIgnoreCase))
            {
                return SettingsHost.Rhino;
            }

            if (fileName.Equals(GrasshopperSettingsFileName, StringComparison.OrdinalIgnoreCase))
            {
                return SettingsHost.Grasshopper;
            }

            if (fileName.Equals(DynamoSettingsFileName, StringComparison.OrdinalIgnoreCase))
            {
                return SettingsHost.Dynamo;
            }

            return SettingsHost.Generic;
        }

        private static SettingsEnvironmentOptions ReadEnvironmentOptions(JsonObject root)
        {
            // Without a Core object every endpoint reads as null, and on save
            // WriteEnvironmentOptions creates Core.
            if (root["Core"] is JsonObject core)
            {
                // A missing key or a JSON null reads as null; a present value that is not a string
                // makes GetValue throw, which fails Load.
                return new SettingsEnvironmentOptions
                {
                    ApiEndpoint = core["ApiEndpoint"]?.GetValue<string>(),
                    GrpcEndpoint = core["GrpcEndpoint"]?.GetValue<string>(),
                    GrpcWriteEndpoint = core["GrpcWriteEndpoint"]?.GetValue<string>(),
                    HiveEndpoint = core["HiveEndpoint"]?.GetValue<string>(),
                    InstallerReleasesRepositoryUrl = core["InstallerReleasesRepositoryUrl"]?.GetValue<string>(),
                    NotificationEndpoint = core["NotificationEndpoint"]?.GetValue<string>(),
                    Backend = core["Backend"]?.GetValue<string>()
                };
            }

            return new SettingsEnvironmentOptions();
        }

        private static bool? ReadRevitFlag(JsonObject root, string propertyName)
        {
            if (root["Revit"] is not JsonObject revit)
            {
                return null;
            }

            // A missing key or a JSON null gives null; a non-boolean value makes GetValue throw.
            return revit[propertyName]?.GetValue<bool>();
        }

        private static void WriteEnvironmentOptions(JsonObject root, SettingsEnvironmentOptions options)
        {
            // A missing or non-object Core is replaced by an empty object, so a Core holding some
            // other JSON kind is discarded.
            if (!(root["Core"] is JsonObject core))
            {
                core = new JsonObject();
                root["Core"] = core;
            }

            // InstallerReleasesRepositoryUrl is not part of a preset; keep the value
            // already on the file.
            var preservedInstallerReleasesRepositoryUrl = core["InstallerReleasesRepositoryUrl"]?.DeepClone();

            // The clone is taken before these writes and stored back after them; DeepClone gives a
            // copy with no parent that can be put into Core again. The options object's own
            // InstallerReleasesRepositoryUrl is never written.
            SetOrRemove(core, "ApiEndpoint", options.ApiEndpoint);
            SetOrRemove(core, "GrpcEndpoint", options.GrpcEndpoint);
            SetOrRemove(core, "GrpcWriteEndpoint", options.GrpcWriteEndpoint);
            SetOrRemove(core, "HiveEndpoint", options.HiveEndpoint);
            SetOrRemove(core, "NotificationEndpoint", options.NotificationEndpoint);
            SetOrRemove(core, "Backend", options.Backend);
            // A key holding JSON null clones to null as well, so it ends up removed rather than
            // kept.
            if (preservedInstallerReleasesRepositoryUrl != null)
            {
                core["InstallerReleasesRepositoryUrl"] = preservedInstallerReleasesRepositoryUrl;
            }
            else
            {
                core.Remove("InstallerReleasesRepositoryUrl");
            }
        }

        private static void WriteRevitFlag(SettingsHost host, JsonObject root, string propertyName, bool? value)
        {
            // Nothing is written for non-Revit files or a null value, so an absent flag stays
            // absent and an existing one stays unchanged.
            if (host != SettingsHost.Revit || value == null)
            {
                return;
            }

            // The Revit section is created only when there is a flag to write, and a non-object
            // Revit value is replaced.
            if (!(root["Revit"] is JsonObject revit))
            {
                revit = new JsonObject();
                root["Revit"] = revit;
            }

            // Stored as a JSON boolean, which ReadRevitFlag reads back with GetValue<bool>.
            revit[propertyName] = value.Value;
        }

        private static void SetOrRemove(JsonObject target, string propertyName, string value)
        {
            // Null removes the key instead of writing a JSON null, so no override leaves no key in
            // the file.
            if (value == null)
            {
                target.Remove(propertyName);
            }
            else
            {
                target[propertyName] = value;
            }
        }

        private static void CopyOptions(SettingsEnvironmentOptions source, SettingsEnvironmentOptions destination)
        {
            // InstallerReleasesRepositoryUrl is not copied, so the destination keeps its own
            // value.
            destination.ApiEndpoint = source.ApiEndpoint;
            destination.GrpcEndpoint = source.GrpcEndpoint;
            destination.GrpcWriteEndpoint = source.GrpcWriteEndpoint;
            destination.HiveEndpoint = source.HiveEndpoint;
            destination.NotificationEndpoint = source.NotificationEndpoint;
            destination.Backend = source.Backend;
        }
    }
}
