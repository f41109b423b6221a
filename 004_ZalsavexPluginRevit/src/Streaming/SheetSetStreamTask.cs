/*
 * Stream task for a sheet set. It converts the pending conversions one at a time with short pauses
 * between them, then asks the sheet publisher, on the main thread, to build sheet changes from
 * those results and appends them. Around the whole conversion it closes the comment editor, hides
 * comment graphics, and afterwards shows them again. Revit selection processing is switched off
 * during each of these main-thread calls.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Jobs;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Validation;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Zalsavex.Plugin.UI.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Options;

namespace Zalsavex.Plugin.Revit.Streaming;

/// <summary>
/// The sheet set asset id becomes the base task's asset id and must not be empty.
/// </summary>
internal class SheetSetStreamTask : DefaultStreamTask
{
    /// <summary>
    /// Pause in milliseconds after each pending conversion; with 10 conversions the loop sleeps 200
    /// + 10 × 100 = 1200 ms in total.
    /// </summary>
    private const int CreateAssetDelay = 100;

    private readonly ILogger logger;
    private readonly ISheetPublisher sheetPublisher;
    private readonly ICommentGraphicsManager commentGraphicsManager;
    private readonly IRevitCommentEditorIntegration commentEditorIntegration;
    private readonly IMainThreadDispatcher mainThreadDispatcher;

    public SheetSetStreamTask(
        Guid sheetSetAssetId,
        DomainProject project,
        ConversionType conversionType,
        IEnumerable<IPendingConversion> pendingConversions,
        ISheetPublisher sheetPublisher,
        IConverter objectConverter,
        IStreamProgressReporter streamProgressReporter,
        ITransport transport,
        IS3Transport s3Transport,
        ICommentGraphicsManager commentGraphicsManager,
        IRevitCommentEditorIntegration commentEditorIntegration,
        IMainThreadDispatcher mainThreadDispatcher,
        CorePluginOptions corePluginOptions,
        PluginProgressUpdatesNotificationService progressNotifications,
        ILogger logger,
        CancellationToken cancellationToken)
            : base(
                project,
                sheetSetAssetId,
                conversionType,
                pendingConversions,
                objectConverter,
                streamProgressReporter,
                transport,
                s3Transport,
                corePluginOptions,
                progressNotifications: progressNotifications,
                logger: logger,
                cancellationToken: cancellationToken)
    {
        sheetSetAssetId.ThrowIfEmpty(nameof(sheetSetAssetId));
        this.sheetPublisher = sheetPublisher.ThrowIfNull(nameof(sheetPublisher));
        this.commentGraphicsManager = commentGraphicsManager.ThrowIfNull(nameof(commentGraphicsManager));
        this.commentEditorIntegration = commentEditorIntegration.ThrowIfNull(nameof(commentEditorIntegration));
        this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull(nameof(mainThreadDispatcher));
        this.logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Hiding, conversion, sheet change creation and re-showing all fall inside one timing block.
    /// Comments are shown again in the finally block even when conversion throws or nothing is
    /// converted. If hiding itself throws, commentsPerModels stays null and no re-show is
    /// attempted.
    /// </summary>
    protected override Task<IEnumerable<ChangeResult>?> Convert(Stopwatch stopwatch)
    {
        IEnumerable<ChangeResult>? conversionResults;
        IDictionary<ElementId, IList<ElementId>>? commentsPerModels = null;

        using (new TimeMeasurement("Conversion", logger, stopwatch, true))
        {
            try
            {
                commentsPerModels = HideCommentsInViews();
                conversionResults = ConvertPendingConversions();
                if (!conversionResults.Any())
                {
                    // A null result, not an empty list, signals that nothing was converted; no
                    // sheet changes are built in that case.
                    return Task.FromResult<IEnumerable<ChangeResult>?>(null);
                }

                // Sheet changes are created through the main-thread dispatcher, because Revit API
                // calls must run on Revit's main thread; a null return is treated as no changes.
                var sheetChanges = mainThreadDispatcher.Invoke(() =>
                {
                    return sheetPublisher.CreateChanges(conversionResults);
                });

                var orderedSheetChanges = sheetChanges ?? Enumerable.Empty<ChangeResult>();
                // Sheet changes are placed after all conversion results in the returned sequence.
                conversionResults = conversionResults.Concat(orderedSheetChanges);
            }
            finally
            {
                if (commentsPerModels is not null)
                {
                    ShowCommentsInViews(commentsPerModels);
                }
            }
        }

        return Task.FromResult(conversionResults);
    }

    /// <summary>
    /// Converts pending conversions in order on the calling thread. Started and finished are
    /// reported with the total count and the count of design-app objects. The converted and failed
    /// counters are updated by ConvertPendingConversion through ref parameters. Cancellation is
    /// checked before the loop and after it, and the token is also passed into each conversion.
    /// </summary>
    protected override IEnumerable<ChangeResult> ConvertPendingConversions()
    {
        CancellationToken.ThrowIfCancellationRequested();

        int pendingConversionsCount = PendingConversions.Count();
        int nativePendingConversionsCount = PendingConversions.Count(c => c.IsDesignAppObject);
        StreamProgressReporter.ReportConversionStarted(pendingConversionsCount, nativePendingConversionsCount, ConversionType);

        // ConcurrentBag keeps no insertion order, so the results are ordered by SortChangeResults
        // before being returned.
        var results = new ConcurrentBag<ChangeResult>();
        // Counter starts at 1, so the first conversion is counted as number 1.
        var conversionCounter = 1;
        var sentAssetsCount = 0;
        var failedConversionsCount = 0;
        var convertedCount = 0;

        Thread.Sleep(200);
        foreach (var pendingConversion in PendingConversions)
        {
            ConvertPendingConversion(results, ref conversionCounter,
                ref sentAssetsCount, ref failedConversionsCount, ref convertedCount, pendingConversion, CancellationToken);

            Thread.Sleep(CreateAssetDelay);
        }

        StreamProgressReporter.ReportConversionFinished(pendingConversionsCount,
            nativePendingConversionsCount, convertedCount, failedConversionsCount, ConversionType);

        CancellationToken.ThrowIfCancellationRequested();

        return SortChangeResults(results);
    }

    /// <summary>
    /// On success this returns an empty dictionary, never null, so Convert always re-shows comments
    /// afterwards. A failure is logged and rethrown. Selection processing is restored in the
    /// finally block in both cases.
    /// </summary>
    private Dictionary<ElementId, IList<ElementId>> HideCommentsInViews()
    {
        var commentsIdsPerModel = new Dictionary<ElementId, IList<ElementId>>();
        try
        {
            PrepareToHideComments();
            mainThreadDispatcher.Invoke(() =>
            {
                commentEditorIntegration.Close();
                commentGraphicsManager.HideAll();
                return;
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to hide comments in exported sheets/views.");
            throw;
        }
        finally
        {
            RestoreState();
        }

        return commentsIdsPerModel;
    }

    /// <summary>
    /// Errors are logged and not rethrown, so a failure to show comments cannot replace the result
    /// or the exception coming from Convert.
    /// </summary>
    private void ShowCommentsInViews(IDictionary<ElementId, IList<ElementId>> commentsPerDocPath)
    {
        try
        {
            PrepareToHideComments();
            mainThreadDispatcher.Invoke(commentGraphicsManager.ShowAll);
            return;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to show comments in exported sheets/views.");
            return;
        }
        finally
        {
            RestoreState();
        }
    }

    /// <summary>
    /// Sets how the plugin will handle the Revit's selection mechanism.
    /// </summary>
    private static void PrepareToHideComments()
    {
        // ProcessSelection is a static flag on PluginFacade, so the change applies to the whole
        // plugin while it is false.
        PluginFacade.ProcessSelection = false;
    }

    /// <summary>
    /// Restores the plugin's processing of the Revit selection.
    /// </summary>
    private static void RestoreState()
    {
        PluginFacade.ProcessSelection = true;
    }
}
