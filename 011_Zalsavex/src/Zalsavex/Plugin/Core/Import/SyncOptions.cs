/*
 * Immutable set of inputs for one import run, passed to SyncCoordinator.Import. The reporter,
 * bridge and context go through ThrowIfNull. ModelId becomes the ModelKey that the scheduler
 * loads.
 */
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Import.Progress;

namespace Zalsavex.Plugin.Core.Import;

public sealed class SyncOptions
{
  public Guid ModelId { get; }

  public DesignAppTargetModel DesignAppTargetModel { get; }

  public ProgressReporter ProgressReporter { get; }

  public IDesignAppBridge Bridge { get; }

  public DesignAppImportContext Context { get; }

  public SyncOptions(
    Guid modelId,
    DesignAppTargetModel designAppTargetModel,
    ProgressReporter progressReporter,
    IDesignAppBridge bridge,
    DesignAppImportContext context)
  {
    ModelId = modelId;
    DesignAppTargetModel = designAppTargetModel;
    ProgressReporter = progressReporter.ThrowIfNull(nameof(progressReporter));
    Bridge = bridge.ThrowIfNull(nameof(bridge));
    Context = context.ThrowIfNull(nameof(context));
  }
}
