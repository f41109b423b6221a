using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Models.UserSettings;

/// <summary>
/// The plug-ins' part of the user settings. The maps are keyed by document id.
/// </summary>
public class PluginSettings
{
    public Guid? LatestOrganizationId { get; set; }

    public Dictionary<Guid, long>? LatestProjectMap { get; set; }

    public Dictionary<Guid, ProjectStreamConfig>? LatestStreamConfigMap { get; set; }

    public bool IsDoNotShowViewSheetSetsHelp { get; set; }

    public SheetResolution? SheetResolution { get; set; }

    public bool? ShowComments { get; set; }

    /// <summary>
    /// A copy whose maps can be changed without touching this instance.
    /// </summary>
    public PluginSettings Clone()
    {
        var clone = (PluginSettings)MemberwiseClone();
        clone.LatestProjectMap = LatestProjectMap is null ? null : new Dictionary<Guid, long>(LatestProjectMap);
        clone.LatestStreamConfigMap = LatestStreamConfigMap is null ? null : new Dictionary<Guid, ProjectStreamConfig>(LatestStreamConfigMap);
        return clone;
    }
}
