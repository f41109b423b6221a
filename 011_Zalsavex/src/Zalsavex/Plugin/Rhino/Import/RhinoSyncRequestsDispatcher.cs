/*
 * Starts an import without waiting for it. It sets the streaming import flag, routes progress to
 * the import state and wraps that state in a Rhino import context. It then passes these with the
 * bridge to the sync coordinator and queues the bridge's finish step for afterward.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Import.Progress;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.States;
using Rhino;

namespace Zalsavex.Plugin.Rhino.Import;

/// <summary>
/// Dispatches the import backend to RhinoCommon.
/// </summary>
internal sealed class RhinoSyncRequestsDispatcher : ISyncRequestsDispatcher
{
    private readonly SyncCoordinator coordinator;
    private readonly RhinoImportBridge bridge;

    public RhinoSyncRequestsDispatcher(SyncCoordinator coordinator, RhinoImportBridge bridge)
    {
        this.coordinator = coordinator.ThrowIfNull(nameof(coordinator));
        this.bridge = bridge.ThrowIfNull(nameof(bridge));
    }

    public bool TryStartImport(ImportState importState)
    {
        importState.ThrowIfNull(nameof(importState));

        PluginFacade.StreamingState.ImportInProgress = true;

        var reporter = new ProgressReporter();
        reporter.Subscribe(importState.Report);

        var context = new RhinoImportContext(importState);
        var options = new SyncOptions(
            importState.ModelId,
            DesignAppTargetModel.New,
            reporter,
            bridge,
            context);

        // The continuation runs however the import task ends, including faults and cancellation,
        // and marshals Finish onto Rhino's UI thread; TryStartImport returns before the import
        // completes.
        coordinator.Import(options, importState.CancellationToken)
            .ContinueWith(
                _ => RhinoApp.InvokeOnUiThread(() => bridge.Finish(context)),
                TaskScheduler.Default);

        return true;
    }
}
