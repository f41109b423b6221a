/*
 * Immutable progress report for a conversion of one asset within a project, giving total and
 * completed object counts. The changeset id is optional and defaults to null. Values are stored as
 * passed, with no range checks.
 */
using System;

namespace Zalsavex.Plugin.Core.Events
{
    public sealed class PluginProgressUpdatesEventArgs : EventArgs
    {
        public long ProjectId { get; }

        public Guid AssetId { get; }

        public ConversionType ConversionType { get; }

        public int TotalObjects { get; }

        public int CompletedObjects { get; }

        public Guid? ChangesetId { get; }

        public PluginProgressUpdatesEventArgs(long projectId, Guid assetId, ConversionType conversionType, int totalObjects, int completedObjects, Guid? changesetId = null)
        {
            ProjectId = projectId;
            AssetId = assetId;
            ConversionType = conversionType;
            TotalObjects = totalObjects;
            CompletedObjects = completedObjects;
            ChangesetId = changesetId;
        }
    }
}
