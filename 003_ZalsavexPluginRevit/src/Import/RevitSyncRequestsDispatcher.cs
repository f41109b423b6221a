/*
 * Starts an import from the UI import state by wiring its progress callback, a Revit import
 * context and the bridge into SyncOptions and passing them to the SyncCoordinator.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Import.Progress;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.States;
using System;

namespace Zalsavex.Plugin.Revit.Import;

internal sealed class RevitSyncRequestsDispatcher : ISyncRequestsDispatcher
{
    readonly SyncCoordinator coordinator;
    readonly RevitImportBridge bridge;

    public RevitSyncRequestsDispatcher(SyncCoordinator coordinator, RevitImportBridge bridge)
    {
        this.coordinator = coordinator.ThrowIfNull();
        this.bridge = bridge.ThrowIfNull();
    }

    public bool TryStartImport(ImportState importState)
    {
        importState.ThrowIfNull();

        var progressReporter = new ProgressReporter();
        // Progress from the coordinator reaches the UI state through this subscription.
        progressReporter.Subscribe(importState.Report);

        var ctx = new RevitImportContext(importState);
        // The target is always a new design-app model, never an existing one.
        var options = new SyncOptions(
            importState.ModelId,
            DesignAppTargetModel.New,
            progressReporter,
            bridge,
            ctx);

        // Returns true whenever Import does not throw; the result of Import itself is not
        // inspected.
        coordinator.Import(options, importState.CancellationToken);

        return true;
    }
}
