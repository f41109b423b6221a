/*
 * Adapts Revit document states to the core IStreamRecoveryHost contract. It lists streaming states
 * from the DocumentStateManager, stops a stream through the GeometryPublishingService and restarts
 * one through the PluginEventsManager. Stop and restart cast the state to DocumentState, so any
 * other StreamingState type fails with InvalidCastException.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Validation;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models;
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Streaming;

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
        // Each dependency is null-checked once at construction, so the members below can use them
        // without checks.
        this.documentStateManager = documentStateManager.ThrowIfNull(nameof(documentStateManager));
        this.geometryPublishingService = geometryPublishingService.ThrowIfNull(nameof(geometryPublishingService));
        this.pluginEventsManager = pluginEventsManager.ThrowIfNull(nameof(pluginEventsManager));
    }

    public IEnumerable<StreamingState> GetStreamStates()
    {
        return documentStateManager.StreamingStates;
    }

    public void StopStream(StreamingState state)
    {
        geometryPublishingService.StopStream((DocumentState)state);
    }

    public Task RestartStreamAsync(StreamingState state)
    {
        // The events manager's task is returned without being awaited, so its exceptions reach
        // whoever awaits this call.
        return pluginEventsManager.RestartStreamAfterRecoveryAsync((DocumentState)state);
    }
}
