/*
 * Runs one model import and reports its course as progress signals. Import turns errors raised
 * during the run into ImportCancelled or ImportFailed reports. ImportUnwrapped wires a ModelsStore
 * to an EntityScheduler, runs the scheduler, then publishes final counts. LoadingProgress
 * throttles LoadingModel reports across threads.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Import.Progress;
using System.Diagnostics;
using System.Threading;

namespace Zalsavex.Plugin.Core.Import;

public class SyncCoordinator
{
  private readonly IModelLoader modelLoader;
  private readonly ILogger<EntityScheduler> logger;

  public SyncCoordinator(
    IModelLoader modelLoader,
    ILogger<EntityScheduler> logger
  )
  {
    this.modelLoader = modelLoader.ThrowIfNull(nameof(modelLoader));
    this.logger = logger.ThrowIfNull(nameof(logger));
  }

  public async Task Import(SyncOptions options, CancellationToken cancellationToken)
  {
    options = options.ThrowIfNull(nameof(options));

    // Fires on whichever thread cancels the token; disposing the registration at method exit stops
    // late reports.
    using var cancellationRegistration = cancellationToken.Register(() => options.ProgressReporter.Report<CancellingImport>());

    try
    {
      // A cancellation exception counts as cancellation only when the caller's token was
      // cancelled; any other exception becomes ImportFailed.
      await ImportUnwrapped(options, cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      options.ProgressReporter.Report<ImportCancelled>();
    }
    catch (Exception error)
    {
      options.ProgressReporter.Report(new ImportFailed(error.GetBaseException().Message));
    }
  }

  private async Task ImportUnwrapped(SyncOptions options, CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();

    options.ProgressReporter.Report<StartingImport>();

    using var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

    var modelKey = new ModelKey(options.ModelId, 0);
    LoadingProgress loadingProgress = new();
    ModelsStore? models = null;
    EntityScheduler? entityScheduler = null;
    // The callback may fire before entityScheduler is assigned, so Publish accepts a null
    // scheduler and reports zeros for its counts.
    models = new ModelsStore(() => loadingProgress.ReportIfDue(options, models!, entityScheduler));
    entityScheduler = new EntityScheduler(
      options.Bridge,
      models,
      modelLoader,
      options.Context,
      modelKey,
      logger);

    // The timestamp starts at zero, so this normally publishes the initial counts right away.
    loadingProgress.ReportIfDue(options, models, entityScheduler);

    try
    {
      await entityScheduler.Run(cancellationSource.Token).ConfigureAwait(false);
    }
    finally
    {
      // Stops anything still observing the linked token once Run ends; the caller's token is not
      // affected.
      cancellationSource.Cancel();
    }

    // Skipped when Run throws, so only a completed run gets final counts and ImportFinished.
    loadingProgress.ReportNow(options, models, entityScheduler);
    options.ProgressReporter.Report<ImportFinished>();
  }

  private sealed class LoadingProgress
  {
    // Rate-limit LoadingModel publishes.
    private static readonly long ReportInterval = Stopwatch.Frequency / 2;
    /// <summary>
    /// Zero means nothing has been published yet; ReportInterval is half a second, for example
    /// 5,000,000 ticks at a 10 MHz frequency.
    /// </summary>
    private long lastReportTimestamp;

    public void ReportIfDue(SyncOptions options, ModelsStore models, EntityScheduler? scheduler)
    {
      if (!IsDue())
        return;

      Publish(options, models, scheduler);
    }

    public void ReportNow(SyncOptions options, ModelsStore models, EntityScheduler? scheduler)
    {
      Volatile.Write(ref lastReportTimestamp, Stopwatch.GetTimestamp());
      Publish(options, models, scheduler);
    }

    private static void Publish(SyncOptions options, ModelsStore models, EntityScheduler? scheduler)
    {
      options.ProgressReporter.Report(new LoadingModel(
        models.ReceivedCount,
        scheduler?.ImportedCount ?? 0,
        scheduler?.DiscoveredCount ?? 0));
    }

    private bool IsDue()
    {
      var current = Stopwatch.GetTimestamp();
      var previous = Volatile.Read(ref lastReportTimestamp);
      // When two callers read the same previous value, only the first compare-exchange succeeds,
      // so only that caller publishes.
      return (previous == 0 || current - previous >= ReportInterval)
        && Interlocked.CompareExchange(ref lastReportTimestamp, current, previous) == previous;
    }
  }
}
