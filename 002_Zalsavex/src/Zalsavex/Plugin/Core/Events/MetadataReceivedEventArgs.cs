/*
 * Event payload for plugin metadata received for one document, carrying the project Id, the
 * document Id and the metadata. Everything is set once in the constructor and is read-only
 * afterwards.
 */
using System;
using Almetia.Core.Model.External;
using Almetia.Core.Model.External.Common;
using Almetia.Core.Serialization.Json;
using Zalsavex.Plugin.Core.Models.Metadata;

namespace Zalsavex.Plugin.Core.Events
{
    public class MetadataReceivedEventArgs : EventArgs
    {
        public long ProjectId { get; }
        
        public Guid DocumentId { get; }

        public PluginMetadata Metadata { get; }

        public MetadataReceivedEventArgs(long projectId, Guid documentId, PluginMetadata pluginMetadata)
        {
            ProjectId = projectId;
            DocumentId = documentId;
            Metadata = pluginMetadata;
        }

    }
}
