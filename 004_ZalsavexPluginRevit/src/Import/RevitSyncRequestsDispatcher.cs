/*
 * Starts an import when the UI requests one. TryStartImport subscribes the import state's Report
 * callback to a new progress reporter and wraps the state in a Revit context. It then hands these,
 * with the Revit bridge, to the coordinator, targeting the design-app file.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Import.Progress;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.States;

namespace Zalsavex.Plugin.Revit.Import;

internal sealed class RevitSyncRequestsDispatcher : ISyncRequestsDispatcher
{
	private readonly SyncCoordinator coordinator;
	private readonly RevitImportBridge bridge;

	public RevitSyncRequestsDispatcher(SyncCoordinator coordinator, RevitImportBridge bridge)
	{
		this.coordinator = coordinator.ThrowIfNull(nameof(coordinator));
		this.bridge = bridge.ThrowIfNull(nameof(bridge));
	}

	public bool TryStartImport(ImportState importState)
	{
		importState.ThrowIfNull(nameof(importState));
		var reporter = new ProgressReporter();
		reporter.Subscribe(importState.Report);
		var context = new RevitImportContext(importState);
		var options = new SyncOptions(
			importState.ModelId,
			DesignAppTargetModel.DesignAppFile,
			reporter,
			bridge,
			context);
		// Every path that reaches the return yields true; the method has no false result.
		coordinator.Import(options, importState.CancellationToken);
		return true;
	}
}
