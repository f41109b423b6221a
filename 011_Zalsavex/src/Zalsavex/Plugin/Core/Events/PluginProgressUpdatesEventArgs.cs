/*
 * Immutable progress report for one asset's conversion within a project, holding total and
 * completed object counts. The constructor stores its arguments as given and does not check that
 * completed stays within total.
 */
using System;

namespace Zalsavex.Plugin.Core.Events;

public sealed class PluginProgressUpdatesEventArgs : EventArgs
{
    public long ProjectId { get; }
    public Guid AssetId { get; }
    public ConversionType ConversionType { get; }
    public int TotalObjects { get; }
    public int CompletedObjects { get; }
    /// <summary>
    /// Stays null unless the caller supplies a changeset id.
    /// </summary>
    public Guid? ChangesetId { get; }

    public PluginProgressUpdatesEventArgs(
        long projectId,
        Guid assetId,
        ConversionType conversionType,
        int totalObjects,
        int completedObjects,
        Guid? changesetId = null)
    {
        ProjectId = projectId;
        AssetId = assetId;
        ConversionType = conversionType;
        TotalObjects = totalObjects;
        CompletedObjects = completedObjects;
        ChangesetId = changesetId;
    }
}
