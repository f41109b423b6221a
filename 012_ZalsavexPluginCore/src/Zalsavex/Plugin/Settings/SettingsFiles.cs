/*
 * Locates plugin settings JSON files on disk and through the registry, loads them into
 * SettingsFileInfo objects, and writes environment presets back into them. Find merges paths from
 * the LocalApplicationData plugins folder, the Revit Addins version folders and the Rhino plug-in
 * registry entries, then loads each one. Load keeps the parsed root JsonObject, so Save only
 * rewrites the Core keys and Revit flags it manages and leaves other properties in place. Apply
 * copies a preset into a loaded info and calls Save, so an info must come from Load before it can
 * be applied or saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Zalsavex.Plugin.Settings;

/// <summary>
/// Discovers and patches the environment settings files of installed plugins.
/// </summary>
public static class SettingsFiles
{
    private const string RhinoSettingsFileName = "rhino-settings.json";
    private const string GrasshopperSettingsFileName = "grasshopper-settings.json";
    private const string DynamoSettingsFileName = "dynamo-settings.json";
    private const string ZalsavexPluginsFolderName = "ZalsavexPlugins";
    private const string RevitAddinsRelativePath = @"Autodesk\Revit\Addins";
    private const string RevitDevPluginFolderName = "Zalsavex";
    private const string RevitSettingsFileName = "revit-settings.json";
    private const string SettingsFileSearchPattern = "*-settings.json";
    private const string RhinoPluginGuid = "4011e1c4-e614-4c56-b45c-25303c5bf01b";
    /// <summary>
    /// The {0} placeholder takes the Rhino major version. For example, 8 gives
    /// ...\Rhinoceros\8.0\Plug-Ins\ followed by the plug-in GUID.
    /// </summary>
    private const string RhinoHkcuPlugInsPath =
        @"HKEY_CURRENT_USER\Software\McNeel\Rhinoceros\{0}.0\Plug-Ins\" + RhinoPluginGuid;
    private const string RhinoHklmPlugInsPath =
        @"HKEY_LOCAL_MACHINE\Software\McNeel\Rhinoceros\{0}.0\Plug-Ins\" + RhinoPluginGuid;
    /// <summary>
    /// Versions are probed in this order. Each version found to have a settings file adds one path.
    /// </summary>
    private static readonly int[] RhinoVersions = [7, 8, 9];
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Load throws on a missing, empty or non-object file, so one bad file aborts the whole result.
    /// </summary>
    public static IReadOnlyList<SettingsFileInfo> Find()
    {
        var infos = new List<SettingsFileInfo>();
        foreach (var path in FindPaths())
        {
            infos.Add(Load(path));
        }

        return infos;
    }

    public static SettingsFileInfo Load(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Settings file was not found.", path);
        }

        // A JSON array or literal fails the cast and throws here. Malformed text throws from
        // JsonNode.Parse itself.
        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                   ?? throw new InvalidOperationException($"Settings file '{path}' is empty or is not a JSON object.");

        // A missing Core section gives empty options. The Revit flags are read whatever the host
        // and stay null when the Revit section or the property is absent.
        var environmentOptions = ReadEnvironmentOptions(root);
        var publishRoomBoundaries = ReadRevitFlag(root, "PublishRoomBoundaries");
        var nativeGeometryExport = ReadRevitFlag(root, "NativeGeometryExport");

        // The host is decided from the file name alone, not from the folder the file came from.
        return new SettingsFileInfo(ResolveHost(path), path, environmentOptions, publishRoomBoundaries, nativeGeometryExport, root);
    }

    public static void Save(SettingsFileInfo info)
    {
        // The options and flags are written into the same root object that Load parsed, so
        // unrelated sections survive the rewrite.
        WriteEnvironmentOptions(info.Root, info.EnvironmentOptions);
        WriteRevitFlag(info.Host, info.Root, "PublishRoomBoundaries", info.PublishRoomBoundaries);
        WriteRevitFlag(info.Host, info.Root, "NativeGeometryExport", info.NativeGeometryExport);
        // The whole file is replaced with indented JSON, so original formatting and comments in
        // the file are not kept.
        File.WriteAllText(info.Location, info.Root.ToJsonString(WriteOptions));
    }

    public static void Apply(
        SettingsFileInfo info,
        SettingsPreset preset,
        bool publishRoomBoundaries,
        bool? nativeGeometryExport = null)
    {
        // Only six fields are copied, so the file's InstallerReleasesRepositoryUrl is never
        // changed by a preset.
        CopyOptions(preset.Options, info.EnvironmentOptions);
        // Non-Revit hosts ignore both flags. For Revit, publishRoomBoundaries always overwrites
        // the stored value, and nativeGeometryExport does so only when one is passed.
        if (info.Host == SettingsHost.Revit)
        {
            info.PublishRoomBoundaries = publishRoomBoundaries;
            if (nativeGeometryExport.HasValue)
            {
                info.NativeGeometryExport = nativeGeometryExport;
            }
        }

        Save(info);
    }

    public static IReadOnlyList<SettingsFileInfo> ApplyAll(
        SettingsPreset preset,
        bool publishRoomBoundaries,
        bool? nativeGeometryExport = null)
    {
        // All files are loaded before any is written, so a load failure changes nothing on disk. A
        // write failure partway through leaves the earlier files already saved.
        var infos = Find();
        foreach (var info in infos)
        {
            Apply(info, preset, publishRoomBoundaries, nativeGeometryExport);
        }

        return infos;
    }

    private static HashSet<string> FindPaths()
    {
        // Paths are compared case-insensitively, so a file reached by two sources (for example a
        // Rhino plug-in folder inside the plugins folder) is loaded and written once.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddZalsavexPluginsSettings(result);
        AddRevitDevSettings(result);
        AddRhinoRegistrySettings(result);
        return result;
    }

    private static void AddZalsavexPluginsSettings(HashSet<string> result)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ZalsavexPluginsFolderName);
        if (!Directory.Exists(root))
        {
            return;
        }

        // The search is recursive and accepts any *-settings.json. Names other than the four known
        // ones resolve to SettingsHost.Generic.
        foreach (var path in Directory.GetFiles(root, SettingsFileSearchPattern, SearchOption.AllDirectories))
        {
            result.Add(path);
        }
    }

    private static void AddRevitDevSettings(HashSet<string> result)
    {
        var addinsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RevitAddinsRelativePath);
        if (!Directory.Exists(addinsRoot))
        {
            return;
        }

        // Each subfolder is treated as a Revit version folder. Only the exact
        // Zalsavex\revit-settings.json path inside it is taken.
        foreach (var versionFolder in Directory.GetDirectories(addinsRoot))
        {
            var path = Path.Combine(versionFolder, RevitDevPluginFolderName, RevitSettingsFileName);
            if (File.Exists(path))
            {
                result.Add(path);
            }
        }
    }

    private static void AddRhinoRegistrySettings(HashSet<string> result)
    {
        foreach (var version in RhinoVersions)
        {
            // A version is skipped when neither registry hive yields an existing DLL path.
            var dllPath = TryGetRhinoPluginDllPath(version);
            if (dllPath is null)
            {
                continue;
            }

            var directory = Path.GetDirectoryName(dllPath);
            if (string.IsNullOrEmpty(directory))
            {
                continue;
            }

            // The settings file is expected next to the registered plug-in DLL.
            var settingsPath = Path.Combine(directory, RhinoSettingsFileName);
            if (File.Exists(settingsPath))
            {
                result.Add(settingsPath);
            }
        }
    }

    private static string? TryGetRhinoPluginDllPath(int version)
    {
        // The per-user hive is checked first, so an existing HKCU entry wins over the machine-wide
        // one.
        return TryReadRhinoPluginFileName(string.Format(RhinoHkcuPlugInsPath, version))
               ?? TryReadRhinoPluginFileName(string.Format(RhinoHklmPlugInsPath, version));
    }

    private static string? TryReadRhinoPluginFileName(string pluginRootKey)
    {
        // The FileName value on the plug-in key is tried first, then the same value on its PlugIn
        // subkey. Each value must name a file that exists on disk.
        if (Registry.GetValue(pluginRootKey, "FileName", null) is string pluginRootFileName &&
            File.Exists(pluginRootFileName))
        {
            return pluginRootFileName;
        }

        var pluginSubkey = pluginRootKey + @"\PlugIn";
        if (Registry.GetValue(pluginSubkey, "FileName", null) is not string subkeyFileName ||
            !File.Exists(subkeyFileName))
        {
            return null;
        }

        return subkeyFileName;
    }

    private static SettingsHost ResolveHost(string path)
    {
        // Comparisons ignore case, so "Revit-Settings.json" still resolves to Revit.
        var fileName = Path.GetFileName(path);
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

        return fileName.Equals(DynamoSettingsFileName, StringComparison.OrdinalIgnoreCase)
            ? SettingsHost.Dynamo
            : SettingsHost.Generic;
    }

    private static SettingsEnvironmentOptions ReadEnvironmentOptions(JsonObject root)
    {
        if (root["Core"] is JsonObject core)
        {
            return new SettingsEnvironmentOptions
            {
                ApiEndpoint = core["ApiEndpoint"]?.GetValue<string>(),
                GrpcEndpoint = core["GrpcEndpoint"]?.GetValue<string>(),
                GrpcWriteEndpoint = core["GrpcWriteEndpoint"]?.GetValue<string>(),
                HiveEndpoint = core["HiveEndpoint"]?.GetValue<string>(),
                InstallerReleasesRepositoryUrl = core["InstallerReleasesRepositoryUrl"]?.GetValue<string>(),
                NotificationEndpoint = core["NotificationEndpoint"]?.GetValue<string>(),
                Backend = core["Backend"]?.GetValue<string>(),
            };
        }

        return new SettingsEnvironmentOptions();
    }

    private static bool? ReadRevitFlag(JsonObject root, string propertyName)
    {
        // A property that is present but not a JSON boolean throws from GetValue.
        return root["Revit"] is JsonObject revit ? revit[propertyName]?.GetValue<bool>() : null;
    }

    private static void WriteEnvironmentOptions(JsonObject root, SettingsEnvironmentOptions options)
    {
        // A missing Core section is created, so every saved file ends up with one.
        var core = root["Core"] as JsonObject;
        if (core is null)
        {
            core = new JsonObject();
            root["Core"] = core;
        }

        // The installer URL is copied out before the other keys are rewritten and restored
        // afterwards. It keeps its value from the file, and it is removed only when it was not
        // there to begin with.
        var installerUrl = core["InstallerReleasesRepositoryUrl"]?.DeepClone();
        SetOrRemove(core, "ApiEndpoint", options.ApiEndpoint);
        SetOrRemove(core, "GrpcEndpoint", options.GrpcEndpoint);
        SetOrRemove(core, "GrpcWriteEndpoint", options.GrpcWriteEndpoint);
        SetOrRemove(core, "HiveEndpoint", options.HiveEndpoint);
        SetOrRemove(core, "NotificationEndpoint", options.NotificationEndpoint);
        SetOrRemove(core, "Backend", options.Backend);
        if (installerUrl is not null)
        {
            core["InstallerReleasesRepositoryUrl"] = installerUrl;
        }
        else
        {
            core.Remove("InstallerReleasesRepositoryUrl");
        }
    }

    private static void WriteRevitFlag(
        SettingsHost host,
        JsonObject root,
        string propertyName,
        bool? value)
    {
        // A null flag leaves any stored value untouched rather than removing it, and non-Revit
        // files never gain a Revit section.
        if (host != SettingsHost.Revit || value is null)
        {
            return;
        }

        var revit = root["Revit"] as JsonObject;
        if (revit is null)
        {
            revit = new JsonObject();
            root["Revit"] = revit;
        }

        revit[propertyName] = value.Value;
    }

    private static void SetOrRemove(JsonObject target, string propertyName, string? value)
    {
        // Null removes the key. Applying a Review preset, which sets no GrpcEndpoint,
        // GrpcWriteEndpoint or NotificationEndpoint, therefore deletes those keys from the file.
        if (value is null)
        {
            target.Remove(propertyName);
        }
        else
        {
            target[propertyName] = value;
        }
    }

    private static void CopyOptions(
        SettingsEnvironmentOptions source, SettingsEnvironmentOptions destination)
    {
        destination.ApiEndpoint = source.ApiEndpoint;
        destination.GrpcEndpoint = source.GrpcEndpoint;
        destination.GrpcWriteEndpoint = source.GrpcWriteEndpoint;
        destination.HiveEndpoint = source.HiveEndpoint;
        destination.NotificationEndpoint = source.NotificationEndpoint;
        destination.Backend = source.Backend;
    }
}
