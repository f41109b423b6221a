/*
 * Lets the shared stream-recovery logic reach Revit's streams. Stream states come from
 * DocumentStateManager, stopping goes through GeometryPublishingService, and restarting goes
 * through PluginEventsManager.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Streaming
{
    internal sealed class RevitStreamRecoveryHost : IStreamRecoveryHost
    {
        private readonly DocumentStateManager documentStateManager;
        private readonly GeometryPublishingService geometryPublishingService;
        private readonly PluginEventsManager pluginEventsManager;

        public RevitStreamRecoveryHost(
            DocumentStateManager documentStateManager,
            GeometryPublishingService geometryPublishingService,
            PluginEventsManager pluginEventsManager)
        {
            // Each dependency is null-checked here, so a missing one fails at construction rather
            // than during recovery.
            this.documentStateManager = documentStateManager.ThrowIfNull(nameof(documentStateManager));
            this.geometryPublishingService = geometryPublishingService.ThrowIfNull(nameof(geometryPublishingService));
            this.pluginEventsManager = pluginEventsManager.ThrowIfNull(nameof(pluginEventsManager));
        }

        public IEnumerable<StreamingState> GetStreamStates()
        {
            // Returns the manager's collection as it is, with no copy or filtering.
            return documentStateManager.StreamingStates;
        }

        public void StopStream(StreamingState state)
        {
            // Because of the cast, only DocumentState instances can be passed; any other
            // StreamingState throws InvalidCastException, both here and in RestartStreamAsync.
            geometryPublishingService.StopStream((DocumentState)state);
        }

        public Task RestartStreamAsync(StreamingState state)
        {
            return pluginEventsManager.RestartStreamAfterRecoveryAsync((DocumentState)state);
        }
    }
}
