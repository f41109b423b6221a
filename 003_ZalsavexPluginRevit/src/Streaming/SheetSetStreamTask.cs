/*
 * Runs a sheet set stream. It converts the pending conversions one at a time, then asks the sheet
 * publisher on the main thread for the sheet-set changes and appends them to the results. Comment
 * graphics are hidden before conversion and shown again afterwards, and selection processing in
 * PluginFacade is switched off around each of those main-thread calls. The base DefaultStreamTask
 * receives no document id, fingerprint options or finished action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extracting.SheetSet;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Zalsavex.Plugin.UI.Abstractions;
using System.Diagnostics;

namespace Zalsavex.Plugin.Revit.Streaming;

internal class SheetSetStreamTask : DefaultStreamTask
{
    /// <summary>
    /// Pause, in milliseconds, taken after each pending conversion in ConvertPendingConversions.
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
        CancellationToken cancellationToken) : base(
            project,
            sheetSetAssetId,
            conversionType,
            pendingConversions,
            objectConverter,
            streamProgressReporter,
            transport,
            s3Transport,
            corePluginOptions,
            documentId: null,
            fingerprintValidationOptions: null,
            progressNotifications: progressNotifications,
            finishedAction: null,
            logger: logger,
            cancellationToken: cancellationToken)
    {
        sheetSetAssetId.ThrowIfEmpty(nameof(sheetSetAssetId));
        this.sheetPublisher = sheetPublisher.ThrowIfNull(nameof(sheetPublisher));
        this.commentGraphicsManager = commentGraphicsManager.ThrowIfNull(nameof(commentGraphicsManager));
        this.commentEditorIntegration = commentEditorIntegration.ThrowIfNull(nameof(commentEditorIntegration));
        this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull(nameof(mainThreadDispatcher));
        // A null logger is replaced with NullLogger, so later logging calls need no null checks.
        this.logger = logger ?? NullLogger.Instance;
    }

    protected override Task<IEnumerable<ChangeResult>> Convert(Stopwatch stopwatch)
    {
        IEnumerable<ChangeResult> conversionResults;
        // Stays null unless HideCommentsInViews returns, and the finally block relies on that to
        // show comments again only when hiding completed.
        Dictionary<ElementId, IList<ElementId>>? commentElementIds = null;

        using (new TimeMeasurement("Conversion", logger, stopwatch, true))
        {
            try
            {
                commentElementIds = HideCommentsInViews();
                conversionResults = ConvertPendingConversions();

                if (!conversionResults.Any())
                {
                    // With no conversion results there is nothing to publish, so the task yields a
                    // null result; the finally block still shows the comments again.
                    return Task.FromResult<IEnumerable<ChangeResult>>(null);
                }

                // The sheet publisher gets the element results through the main-thread dispatcher,
                // and a null return is treated as no extra changes.
                IEnumerable<ChangeResult>? sheetSetConversionResults = mainThreadDispatcher.Invoke(() => sheetPublisher.CreateChanges(conversionResults));
                conversionResults = conversionResults.Concat(sheetSetConversionResults ?? Enumerable.Empty<ChangeResult>());
            }
            finally
            {
                if (commentElementIds is not null)
                {
                    ShowCommentsInViews(commentElementIds);
                }
            }
        }

        return Task.FromResult(conversionResults);
    }

    protected override IEnumerable<ChangeResult> ConvertPendingConversions()
    {
        CancellationToken.ThrowIfCancellationRequested();

        // The first count is every pending conversion and the second counts only those flagged
        // IsDesignAppObject; both are passed to the start and finish progress reports.
        int designAppObjectsCount = PendingConversions.Count();
        int nativeObjectsCount = PendingConversions.Count(c => c.IsDesignAppObject);
        StreamProgressReporter.ReportConversionStarted(designAppObjectsCount, nativeObjectsCount, ConversionType);

        // Results collect in a ConcurrentBag and the counters are passed by ref, so
        // ConvertPendingConversion can add results and update the tallies; SortChangeResults then
        // builds the returned sequence from the bag.
        var changeResults = new System.Collections.Concurrent.ConcurrentBag<ChangeResult>();
        var componentCounter = 1;
        var objectsConvertedToDesignApp = 0;
        var failedConversions = 0;
        var unstyledConversions = 0;

        Thread.Sleep(200);
        // Conversions run one at a time on this thread, with a 200 ms pause before the first and
        // CreateAssetDelay after each.
        foreach (var pendingConversion in PendingConversions)
        {
            ConvertPendingConversion(
                changeResults,
                ref componentCounter,
                ref objectsConvertedToDesignApp,
                ref failedConversions,
                ref unstyledConversions,
                pendingConversion,
                CancellationToken);
            Thread.Sleep(CreateAssetDelay);
        }

        StreamProgressReporter.ReportConversionFinished(designAppObjectsCount, nativeObjectsCount, unstyledConversions, failedConversions, ConversionType);

        // Cancellation is checked before starting and again after the loop, so a cancel that
        // arrives during conversion still surfaces as OperationCanceledException before any
        // results are returned.
        CancellationToken.ThrowIfCancellationRequested();
        return SortChangeResults(changeResults);
    }

    private Dictionary<ElementId, IList<ElementId>> HideCommentsInViews()
    {
        // The dictionary is returned empty; its non-null value is what tells Convert that hiding
        // completed.
        var commentElementIds = new Dictionary<ElementId, IList<ElementId>>();

        try
        {
            // Selection processing is turned off before the main-thread call and turned back on in
            // finally, even when closing the editor or hiding the graphics fails.
            PrepareToHideComments();
            mainThreadDispatcher.Invoke(() =>
            {
                commentEditorIntegration.Close();
                commentGraphicsManager.HideAll();
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to hide comments in exported sheets/views.");
            // The error is logged and rethrown, so a failure to hide comments stops the
            // conversion.
            throw;
        }
        finally
        {
            RestoreState();
        }

        return commentElementIds;
    }

    private void ShowCommentsInViews(IDictionary<ElementId, IList<ElementId>> commentElementIds)
    {
        try
        {
            PrepareToHideComments();
            mainThreadDispatcher.Invoke(commentGraphicsManager.ShowAll);
        }
        catch (Exception ex)
        {
            // Unlike hiding, a failure to show comments is only logged and not rethrown, so it
            // does not replace the conversion result or an exception already leaving Convert.
            logger.LogError(ex, "Failed to show comments in exported sheets/views.");
        }
        finally
        {
            RestoreState();
        }
    }

    private static void PrepareToHideComments()
    {
        PluginFacade.ProcessSelection = false;
    }

    private static void RestoreState()
    {
        PluginFacade.ProcessSelection = true;
    }
}
