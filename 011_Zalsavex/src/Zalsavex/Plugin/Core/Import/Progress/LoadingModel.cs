/*
 * Snapshot of counts: SyncCoordinator sets Loaded from received models, and Imported and Total
 * from the scheduler.
 */
namespace Zalsavex.Plugin.Core.Import.Progress;

public sealed class LoadingModel : IProgress
{
  public int Loaded { get; }

  public int Imported { get; }

  public int Total { get; }

  public LoadingModel(int loaded, int imported, int total)
  {
    Loaded = loaded;
    Imported = imported;
    Total = total;
  }
}
