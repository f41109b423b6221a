/*
 * Passes progress to a single handler on the reporting thread; subscribing again replaces the
 * handler, and reports made before any subscription are dropped.
 */
namespace Zalsavex.Plugin.Core.Import.Progress;

public class ProgressReporter
{
  private Action<IProgress>? action;

  public void Subscribe(Action<IProgress> handler)
  {
    action = handler.ThrowIfNull(nameof(handler));
  }

  public void Report(IProgress progress)
  {
    action?.Invoke(progress);
  }

  public void Report<T>() where T : IProgress, new()
  {
    action?.Invoke(ProgressCache<T>.Default);
  }
}
