using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.Models.UserSettings;

/// <summary>
/// Base of the queued changes of UserSettingsSyncManager: each applies itself to a copy of the
/// freshly fetched plugin settings and reports whether anything changed.
/// </summary>
internal abstract class UpdateUserSettings : IUpdateUserSettings
{
    public bool UpdateRequired(UserSettings remote, out PluginSettings pluginSettings)
    {
        remote.ThrowIfNull(nameof(remote));
        pluginSettings = remote.Plugin?.Clone() ?? new PluginSettings();
        return Apply(pluginSettings);
    }

    /// <summary>
    /// Changes <paramref name="settings"/> and returns whether it differs from before.
    /// </summary>
    protected abstract bool Apply(PluginSettings settings);
}

internal sealed class UpdateOrganizationSetting : UpdateUserSettings
{
    private readonly Guid? organizationId;

    public UpdateOrganizationSetting(Guid? organizationId) => this.organizationId = organizationId;

    protected override bool Apply(PluginSettings settings)
    {
        if (settings.LatestOrganizationId == organizationId)
        {
            return false;
        }

        settings.LatestOrganizationId = organizationId;
        return true;
    }
}

/// <summary>
/// Drops the stream configurations of projects that no longer exist.
/// </summary>
internal sealed class UpdateLatestStreamConfigMapSetting : UpdateUserSettings
{
    private readonly HashSet<long> existingProjects;

    public UpdateLatestStreamConfigMapSetting(HashSet<long> existingProjects) =>
        this.existingProjects = existingProjects.ThrowIfNull(nameof(existingProjects));

    protected override bool Apply(PluginSettings settings)
    {
        var map = settings.LatestStreamConfigMap;
        if (map is null)
        {
            return false;
        }

        var stale = map.Where(kv => kv.Value is null || !existingProjects.Contains(kv.Value.ProjectId)).Select(kv => kv.Key).ToList();
        stale.ForEach(documentId => map.Remove(documentId));
        return stale.Count > 0;
    }
}

internal sealed class AddStreamConfigSetting : UpdateUserSettings
{
    private readonly Guid documentId;
    private readonly ProjectStreamConfig streamConfig;

    public AddStreamConfigSetting(Guid documentId, ProjectStreamConfig streamConfig)
    {
        this.documentId = documentId;
        this.streamConfig = streamConfig.ThrowIfNull(nameof(streamConfig));
    }

    protected override bool Apply(PluginSettings settings)
    {
        settings.LatestStreamConfigMap ??= new Dictionary<Guid, ProjectStreamConfig>();
        if (settings.LatestStreamConfigMap.TryGetValue(documentId, out var existing) && streamConfig.Equals(existing))
        {
            return false;
        }

        settings.LatestStreamConfigMap[documentId] = streamConfig;
        return true;
    }
}

internal sealed class RemoveStreamConfigSetting : UpdateUserSettings
{
    private readonly Guid documentId;

    public RemoveStreamConfigSetting(Guid documentId) => this.documentId = documentId;

    protected override bool Apply(PluginSettings settings) =>
        settings.LatestStreamConfigMap?.Remove(documentId) == true;
}

internal sealed class UpdateDoNotShowViewSheetSetsHelpSetting : UpdateUserSettings
{
    private readonly bool doNotShow;

    public UpdateDoNotShowViewSheetSetsHelpSetting(bool doNotShow) => this.doNotShow = doNotShow;

    protected override bool Apply(PluginSettings settings)
    {
        if (settings.IsDoNotShowViewSheetSetsHelp == doNotShow)
        {
            return false;
        }

        settings.IsDoNotShowViewSheetSetsHelp = doNotShow;
        return true;
    }
}

internal sealed class UpdateSheetResolutionSetting : UpdateUserSettings
{
    private readonly SheetResolution? sheetResolution;

    public UpdateSheetResolutionSetting(SheetResolution? sheetResolution) => this.sheetResolution = sheetResolution;

    protected override bool Apply(PluginSettings settings)
    {
        if (settings.SheetResolution == sheetResolution)
        {
            return false;
        }

        settings.SheetResolution = sheetResolution;
        return true;
    }
}

internal sealed class UpdateShowCommentsSetting : UpdateUserSettings
{
    private readonly bool showComments;

    public UpdateShowCommentsSetting(bool showComments) => this.showComments = showComments;

    protected override bool Apply(PluginSettings settings)
    {
        if (settings.ShowComments == showComments)
        {
            return false;
        }

        settings.ShowComments = showComments;
        return true;
    }
}
