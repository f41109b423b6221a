/*
 * Builds and schedules stream tasks that publish a Revit document's sheets, choosing per call
 * between a classic path that targets a sheet set asset and a Zalsavex2 path that publishes sheets
 * under a model asset, based on the current core options. PublishSheets is the entry point: it
 * checks preconditions, makes sure the project exists, waits for sheet set reconstruction,
 * rebuilds the snapshot on the classic path to pick clear options, then schedules a task. Both
 * paths build a publisher, ask it for pending conversions and wrap them in a SheetSetStreamTask.
 * That task's finished callback updates the shared DocumentState: it swaps the sheet snapshot,
 * rescales comments on resized views, then applies either the success steps or recovery and
 * failure handling.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.SheetSet;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.Snapshot;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Utilities;

namespace Zalsavex.Plugin.Revit.Streaming
{
    /// <summary>
    /// Holds no per-publish state of its own; everything that changes between publishes lives on
    /// the DocumentState passed to each method.
    /// </summary>
    internal class SheetPublishingService
    {
        private readonly ElementFilterProvider elementFilterProvider;
        private readonly ITransport transport;
        private readonly IStandardLibraryService standardLibraryService;
        private readonly IS3Transport s3Transport;
        private readonly ModalsHelper modalsHelper;
        private readonly ILogger logger;
        private readonly DesignAppConverter designAppConverter;
        private readonly IRevitCommentEditorIntegration revitCommentEditorIntegration;
        private readonly IMainThreadDispatcher mainThreadDispatcher;
        private readonly IUserSettingsSyncManager userSettingsSyncManager;
        /// <summary>
        /// Read through CurrentValue at each use, so the Zalsavex2 switch and other core options
        /// are taken fresh for every publish rather than fixed at construction.
        /// </summary>
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private readonly IBackendNotificationService notifications;
        private readonly ILoggerFactory loggerFactory;

        public SheetPublishingService(
            ElementFilterProvider elementFilterProvider,
            IRevitCommentEditorIntegration revitCommentEditorIntegration,
            ModalsHelper modalsHelper,
            IMainThreadDispatcher mainThreadDispatcher,
            DesignAppConverter designAppConverter,
            IUserSettingsSyncManager userSettingsSyncManager,
            ITransport transport,
            IStandardLibraryService standardLibraryService,
            IS3Transport s3Transport,
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            IBackendNotificationService notifications,
            ILoggerFactory loggerFactory,
            ILogger<SheetPublishingService> logger)
        {
            this.elementFilterProvider = elementFilterProvider.ThrowIfNull();
            this.revitCommentEditorIntegration = revitCommentEditorIntegration.ThrowIfNull();
            this.modalsHelper = modalsHelper.ThrowIfNull();
            this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull();
            this.designAppConverter = designAppConverter.ThrowIfNull();
            this.userSettingsSyncManager = userSettingsSyncManager.ThrowIfNull();
            this.transport = transport.ThrowIfNull();
            this.standardLibraryService = standardLibraryService.ThrowIfNull();
            this.s3Transport = s3Transport.ThrowIfNull();
            this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull();
            this.notifications = notifications.ThrowIfNull();
            this.loggerFactory = loggerFactory.ThrowIfNull();
            this.logger = logger.ThrowIfNull();
        }

        /// <summary>
        /// Entry used by ScheduleStreamTask: routes to the Zalsavex2 path when that option is on,
        /// otherwise unpacks the state into the explicit overload below. On the classic path the
        /// finished callback is bound to this state and selects the sheet set asset.
        /// </summary>
        public async Task<IStreamTask> CreatePublishTask(DocumentState state, FingerprintValidationOptions fingerprintOptions, AssetClearOptions clearOptions, CancellationToken cancellationToken, PublishRecoveryOptions? recovery = null)
        {
            state.ThrowIfNull();
            fingerprintOptions.ThrowIfNull();

            if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
            {
                return await CreateZalsavex2PublishTask(state, fingerprintOptions, recovery, cancellationToken);
            }

            // A null Project throws here with a message before any publisher is built. The lambda
            // reorders the task's (info, sheets, result) arguments into StreamTaskFinishedAction's
            // signature.
            return await CreatePublishTask(
                state.Document,
                state.DocumentId,
                state.Project ?? throw new NullReferenceException("Domain project unset."),
                state.SheetSetAsset.Id,
                state.SheetSetAsset.Name,
                state.SheetSetData.Sheets,
                state.ProgressReporter,
                state.CommentGraphicsManager,
                designAppConverter,
                state.SheetSetManager,
                fingerprintOptions,
                clearOptions,
                cancellationToken,
                (i, g, r) => StreamTaskFinishedAction(state, r, g, i, recovery, () => SelectSheetSetAsset(state, i)));
        }

        /// <summary>
        /// Creates a task to publish sheet set.
        /// </summary>
        public async Task<IStreamTask> CreatePublishTask(
            Document document,
            Guid? documentId,
            DomainProject project,
            Guid sheetSetAssetId,
            string sheetSetAssetName,
            SheetAssets sheets,
            IStreamProgressReporter streamProgressReporter,
            ICommentGraphicsManager commentGraphicsManager,
            DesignAppConverter designAppConverter,
            SheetSetManager sheetSetManager,
            FingerprintValidationOptions fingerprintOptions,
            AssetClearOptions? clearOptions,
            CancellationToken cancellationToken,
            Action<StreamTaskCreationInfo, SheetAssets, PublishResult>? finishedAction = null)
        {
            // Only the fingerprint options are checked here; clearOptions may be null on this
            // overload.
            fingerprintOptions.ThrowIfNull();

            // Falls back to resolution M when the synced user settings return none.
            var sheetResolution = await userSettingsSyncManager.FetchSheetResolutionAsync(cancellationToken) ?? SheetResolution.M;
            // Both publishing paths use this same fixed unit pair.
            var unitSettings = new UnitSettings(DomainUnit.Meter, DomainUnit.Inch);
            // The creation info decides whether a new document id and a new asset must be created;
            // those flags are logged below and later drive OnStreamSuccess and
            // SelectSheetSetAsset.
            var info = StreamTaskCreationInfo.CreateForSheetSet(
                documentId,
                sheetSetAssetId,
                sheetSetAssetName,
                coreOptionsMonitor.CurrentValue.IsZalsavex2);

            if (info.ShouldCreateDocumentId)
            {
                // The generated id is written to the state only in OnStreamSuccess, so a failed or
                // cancelled publish leaves the document's id unchanged.
                logger.LogInformation("New document id is generated: {DocumentId} (will apply on success).", info.DocumentId);
            }

            if (!info.ShouldCreateAsset)
            {
                logger.LogInformation("Sheet set asset {Id} exists.", info.DocumentAssetId);
            }

            // The classic publisher starts from the state's existing sheet snapshot and receives
            // the clear options produced by snapshot reconstruction.
            var publisher = new SheetSetPublisher(
                document,
                sheetSetManager,
                sheets,
                info,
                unitSettings,
                sheetResolution,
                clearOptions,
                sheetSetAssetId,
                mainThreadDispatcher,
                loggerFactory,
                streamProgressReporter);
            // Pending conversions are gathered before the task exists, so a failure here
            // propagates to the caller and no task is created.
            var pendingConversions = await publisher.CreatePendingConversions(cancellationToken);

            return CreateStreamTask(
                info,
                project,
                publisher,
                pendingConversions.Items,
                streamProgressReporter,
                commentGraphicsManager,
                designAppConverter,
                fingerprintOptions,
                finishedAction,
                cancellationToken);
        }

        /// <summary>
        /// Task creation is awaited before scheduling, so an exception from CreatePublishTask
        /// propagates out and nothing reaches the scheduler.
        /// </summary>
        public async Task ScheduleStreamTask(DocumentState state, FingerprintValidationOptions fingerprintOptions, AssetClearOptions clearOptions, CancellationToken cancellationToken, PublishRecoveryOptions? recovery = null)
        {
            IStreamTask streamTask;
            
            streamTask = await CreatePublishTask(state, fingerprintOptions, clearOptions, cancellationToken, recovery);

            state.StreamTaskScheduler.ScheduleTask(streamTask);
        }

        /// <summary>
        /// Returns true once a task has been scheduled, not once the sheets are published. It
        /// returns false on failed preconditions and on any exception, which is logged and shown
        /// through ShowStreamError.
        /// </summary>
        public async Task<bool> PublishSheets(DocumentState state, PublishRecoveryOptions? recovery = null)
        {
            try
            {
                // Inside the try block, so a null state is caught below and ShowStreamError skips
                // its state updates.
                state.ThrowIfNull();

                if (state.SheetSetManager.IsInSessionSheetSet && !state.SheetSetManager.TryEnsurePrintAvailable())
                {
                    // The modal runs on a pool thread without being awaited, so this method
                    // returns false without waiting for the dialog to close.
                    _ = Task.Run(() => modalsHelper.ShowPrintServiceUnavailable());
                    return false;
                }

                var isZalsavex2 = coreOptionsMonitor.CurrentValue.IsZalsavex2;
                // The view check queries the Revit document, so it runs through the main thread
                // dispatcher.
                if (!mainThreadDispatcher.Invoke(() => HasViewsToPublish(state, isZalsavex2)))
                {
                    _ = Task.Run(() => modalsHelper.ShowEmptySheetSetNotAllowed());
                    return false;
                }

                // Callers that pass no recovery options get the defaults, which supply the
                // fingerprint check flag and the overwrite options used below.
                recovery ??= PublishRecoveryOptions.Default;
                // Project creation and the reconstruction wait both use the sheet set cancellation
                // token, the same token later handed to the stream task.
                await state.CreateZalsavexProjectIfNotExists(isZalsavex2, state.SheetSetCancellationTokenSource.Token);
                await state.WaitForSheetSetReconstruction(state.SheetSetCancellationTokenSource.Token);

                var fingerprintOptions =
                    new FingerprintValidationOptions(recovery.CheckFingerprints, FingerprintHelper.GetFingerprint());

                AssetClearOptions clearOptions;
                // The Zalsavex2 path skips snapshot reconstruction and starts from empty clear
                // options.
                if (isZalsavex2)
                {
                    clearOptions = new AssetClearOptions();
                }
                else
                {
                    // The rebuilder receives the same fingerprint options object, so it sees the
                    // recovery's CheckFingerprints value before the flag is cleared below.
                    var snapshotRebuilder = new RevitSheetsSnapshotRebuilder(
                        transport,
                        fingerprintOptions,
                        loggerFactory.CreateLogger<RevitSheetsSnapshotRebuilder>());
                    clearOptions = await ReconstructSnapshot(snapshotRebuilder, state, recovery.OverwriteOptions);
                }
                // Cleared on the shared object before scheduling, so the stream task is created
                // with fingerprint checking off on both paths.
                fingerprintOptions.CheckFingerprints = false;

                await ScheduleStreamTask(state, fingerprintOptions, clearOptions, state.SheetSetCancellationTokenSource.Token, recovery);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Failed to publish sheets.", nameof(PublishSheets));
                ShowStreamError(state, ex, ConversionType.SheetSet);
                return false;
            }
        }

        /// <summary>
        /// Produces the clear options for a classic publish. When overwrite options are given they
        /// are returned with only their FlatSceneState replaced, whatever the rebuild result.
        /// Otherwise ClearAsset is set when the rebuild reports failure. A document id validation
        /// failure opens the conflict dialog: accepting returns options with ClearAsset set,
        /// declining rethrows. Any other exception is logged and rethrown.
        /// </summary>
        internal async Task<AssetClearOptions> ReconstructSnapshot(RevitSheetsSnapshotRebuilder snapshotRebuilder,
            DocumentState state, AssetClearOptions? overwriteAssetClearOptions = null)
        {
            var assetClearOptions = new AssetClearOptions();

            try
            {
                // The timing scope covers the rebuild and the assembly of the options.
                using (new TimeMeasurement("Snapshot reconstruction", logger))
                {
                    // Uses the state's general cancellation token source, not the sheet set one
                    // used elsewhere in PublishSheets.
                    var success = await snapshotRebuilder.Reconstruct(state, state.CancellationTokenSource.Token);

                    if (overwriteAssetClearOptions != null)
                    {
                        overwriteAssetClearOptions.FlatSceneState = snapshotRebuilder.FlatSceneState;

                        return overwriteAssetClearOptions;
                    }

                    assetClearOptions.ClearAsset = !success;
                    assetClearOptions.FlatSceneState = snapshotRebuilder.FlatSceneState;
                }
            }
            catch (DocumentIdValidationException ex)
            {
                // DocumentIdValidationException is passed where an AssetValidationException is
                // expected, so it derives from it. The out value replaces the default options only
                // when the dialog is accepted.
                if (!ShowStreamConflictDialog(snapshotRebuilder.FlatSceneState, ex, out assetClearOptions)) throw;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Snapshot reconstruction failed.");
                throw;
            }

            return assetClearOptions;
        }

        /// <summary>
        /// Shared by both publishing paths. A fresh progress notification service is made for each
        /// task, and the core options value current at creation is handed to the task.
        /// </summary>
        private SheetSetStreamTask CreateStreamTask(
            StreamTaskCreationInfo info,
            DomainProject project,
            ISheetPublisher publisher,
            IEnumerable<IPendingConversion> pendingConversions,
            IStreamProgressReporter streamProgressReporter,
            ICommentGraphicsManager commentGraphicsManager,
            DesignAppConverter designAppConverter,
            FingerprintValidationOptions fingerprintOptions,
            Action<StreamTaskCreationInfo, SheetAssets, PublishResult>? finishedAction,
            CancellationToken cancellationToken)
        {
            var progressUpdatesNotificationsService =
                new PluginProgressUpdatesNotificationService(notifications, logger);
            // FinishedAction stays null when no callback is given. Otherwise it forwards the
            // result together with the creation info and publisher.Sheets, which is read when the
            // task finishes rather than when it is created.
            var streamTask =
                new SheetSetStreamTask(
                    info.DocumentAssetId,
                    project,
                    ConversionType.SheetSet,
                    pendingConversions,
                    publisher,
                    designAppConverter,
                    streamProgressReporter,
                    transport,
                    s3Transport,
                    commentGraphicsManager,
                    revitCommentEditorIntegration,
                    mainThreadDispatcher,
                    coreOptionsMonitor.CurrentValue,
                    progressUpdatesNotificationsService,
                    loggerFactory.CreateLogger<SheetSetStreamTask>(),
                    cancellationToken)
                {
                    DocumentId = info.DocumentId,
                    FingerprintValidationOptions = fingerprintOptions,
                    FinishedAction = finishedAction == null ? null : r => finishedAction(info, publisher.Sheets, r),
                };
            return streamTask;
        }

        /// <summary>
        /// On success or nothing-to-publish, the state's snapshot is replaced before UpdateComments
        /// runs. GetResizedSheets treats state.SheetSetData.Sheets as the current sheets and
        /// compares them with the old snapshot, so swapping afterwards would find no resized views.
        /// The success or failure handling follows in every case.
        /// </summary>
        private void StreamTaskFinishedAction(
            DocumentState state,
            PublishResult result,
            SheetAssets newSheets,
            StreamTaskCreationInfo taskInfo,
            PublishRecoveryOptions? recovery,
            Action selectPublishedAsset)
        {
            selectPublishedAsset.ThrowIfNull();
            logger.LogTrace("Stream task finished.");

            if (result.IsSuccess || result.IsNothingToPublish)
            {
                var oldSnapshot = state.SheetSetData.Sheets;
                state.SheetSetData.Sheets = newSheets;
                UpdateComments(state, oldSnapshot);
            }

            StreamFinished(state, result, taskInfo, recovery, selectPublishedAsset);
        }

        /// <summary>
        /// Cancelled results, and failures that carry no exception, end quietly. Otherwise recovery
        /// is tried first, and the failure path runs only when recovery does not take over. This
        /// runs as a task callback, so errors are logged and not rethrown.
        /// </summary>
        private void StreamFinished(
            DocumentState state,
            PublishResult result,
            StreamTaskCreationInfo taskInfo,
            PublishRecoveryOptions? recovery,
            Action selectPublishedAsset)
        {
            try
            {
                if (result.IsSuccess || result.IsNothingToPublish)
                {
                    OnStreamSuccess(state, taskInfo, selectPublishedAsset);
                    return;
                }

                if (result.IsCancelled || result.Exception == null)
                    return;

                if (!TryRecoverAndRepublish(state, result.Exception, recovery))
                    OnStreamFail(state, result.Exception);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to process sheet stream results.");
            }
        }

        /// <summary>
        /// A new document id is applied only when the task generated one and it is non-empty.
        /// Storage data is then saved if needed, the published asset selected, and the project
        /// stream config recorded under the task's document id. Publishing stays disabled
        /// afterwards until something re-enables it.
        /// </summary>
        private void OnStreamSuccess(DocumentState state, StreamTaskCreationInfo taskInfo, Action selectPublishedAsset)
        {
            if (taskInfo.ShouldCreateDocumentId && taskInfo.DocumentId != Guid.Empty)
            {
                state.DocumentId = taskInfo.DocumentId;
                logger.LogInformation("New document id {DocumentId} is applied for the document.", state.DocumentId);
            }

            if (state.StorageDataSaveRequired)
                state.NotifySaveDocumentStorageData();

            selectPublishedAsset();

            userSettingsSyncManager.AddOrUpdateStreamConfig(taskInfo.DocumentId,
                new ProjectStreamConfig(state.Project, state.ProjectBoardId));
            
            state.PublishEnabled = false;
        }

        /// <summary>
        /// Skips the selection when the asset already existed and the state's selected sheet set
        /// already carries the same document id. Otherwise it selects the published sheet set as if
        /// it had been downloaded.
        /// </summary>
        private static void SelectSheetSetAsset(DocumentState state, StreamTaskCreationInfo taskInfo)
        {
            if (!taskInfo.ShouldCreateAsset &&
                state.SheetSetAsset.DocumentId == taskInfo.DocumentId)
            {
                return;
            }

            state.SheetSelection.Apply(new AssetSelectionIntent(
                AssetSelectionChangeReason.AssetDownloaded,
                taskInfo.DocumentAssetId,
                taskInfo.DocumentAssetName,
                taskInfo.DocumentId));
        }

        /// <summary>
        /// Hands the failure to PublishRecoveryOptions.TryRecover along with three callbacks: a
        /// conflict prompt that yields overwrite options, or null when declined; a republish that
        /// re-enters PublishSheets with the new options; and one that disables streaming and
        /// publishing.
        /// </summary>
        private bool TryRecoverAndRepublish(DocumentState state, Exception exception, PublishRecoveryOptions? currentRecovery)
        {
            return PublishRecoveryOptions.TryRecover(
                exception,
                currentRecovery,
                ConversionType.SheetSet,
                state.ProgressReporter,
                logger,
                asset =>
                {
                    // No snapshot rebuild happens at this point, so the clear options carry an
                    // empty flat scene state.
                    if (!ShowStreamConflictDialog(Enumerable.Empty<DomainObject>(), asset, out var assetClearOptions))
                        return null;

                    return PublishRecoveryOptions.OverwritePassWith(assetClearOptions);
                },
                recovery => PublishSheets(state, recovery),
                () =>
                {
                    state.StreamEnabled = false;
                    state.PublishEnabled = false;
                });
        }

        /// <summary>
        /// Logs the failure, shows the error modal and disables both streaming and publishing for
        /// the document.
        /// </summary>
        private void OnStreamFail(DocumentState state, Exception ex)
        {
            logger.LogError(ex, "Stream failed.");
            modalsHelper.ShowStreamError(ex);
            state.StreamEnabled = false;
            state.PublishEnabled = false;
        }

        /// <summary>
        /// gridSnapshot is the sheet list from before the publish. Because GetResizedSheets is an
        /// iterator, the dispatcher call only creates the sequence, and the comparison runs each
        /// time the foreach and Any below enumerate it. Errors are logged and swallowed so a
        /// comment problem does not affect the finished publish.
        /// </summary>
        private void UpdateComments(DocumentState state, IEnumerable<SheetAsset>? gridSnapshot)
        {
            try
            {
                var resizedSheets = mainThreadDispatcher.Invoke(() => GetResizedSheets(state, gridSnapshot))
                    ?? Enumerable.Empty<(SheetAsset sheet, SheetAsset existingSheet)>();
                foreach (var (sheet, existingSheet) in resizedSheets)
                {
                    var view = state.Document.GetElement(existingSheet.ViewId) as View;
                    // Views that no longer resolve, or that have no comments, need no rescaling.
                    if (view == null || !state.CommentsManager.ViewHasComments(view.Id))
                        continue;

                    logger.LogInformation("Image size changed for view with id {Id} and title {Title}. Updating comments...",
                        existingSheet.ViewId, view.Title);
                    // Passes both the old and the new sheet so the comments can be rescaled from
                    // the previous image size to the new one.
                    state.CommentsManager.Request2DCommentsScale(sheet, existingSheet);
                }

                // Graphics validation and the editor close run on the main thread, and only when
                // at least one sheet changed.
                if (resizedSheets.Any())
                {
                    mainThreadDispatcher.Invoke(() =>
                    {
                        state.CommentGraphicsManager.ValidateGraphics();
                        revitCommentEditorIntegration.ForceCloseEditorIfHidden();
                    });
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to update comments for published views.");
            }
        }
        
        /// <summary>
        /// For each old sheet, finds the current sheet with the same ViewId; old sheets with no
        /// match are skipped. A pair is yielded when width or height differ beyond IsEqualTo, or
        /// when both transforms exist and are not AlmostEqual. A missing transform on either side
        /// leaves only the size check. Example: 420×297 to 420×297 with a null transform is
        /// skipped, while 420×297 to 594×420 is yielded.
        /// </summary>
        private static IEnumerable<(SheetAsset sheet, SheetAsset existingSheet)> GetResizedSheets(DocumentState state, IEnumerable<SheetAsset> gridSnapshot)
        {
            var actualSheets = state.SheetSetData.Sheets;
            foreach (var sheet in gridSnapshot)
            {
                var existingSheet = actualSheets.FirstOrDefault(x => x.ViewId == sheet.ViewId);
                if (existingSheet == null)
                    continue;

                if (existingSheet.Size.Width.IsEqualTo(sheet.Size.Width) &&
                    existingSheet.Size.Height.IsEqualTo(sheet.Size.Height) &&
                    (existingSheet.ModelToProjectionTransform == null ||
                     sheet.ModelToProjectionTransform == null ||
                     existingSheet.ModelToProjectionTransform.AlmostEqual(sheet.ModelToProjectionTransform)))
                {
                    continue;
                }

                yield return (sheet, existingSheet);
            }
        }

        /// <summary>
        /// The state may be null when PublishSheets failed its own null check; then only the modal
        /// logic runs. Otherwise publishing and streaming are disabled, the share panel is
        /// activated and the progress reporter is told the stream ended.
        /// </summary>
        private void ShowStreamError(DocumentState? documentState, Exception ex, ConversionType conversionType)
        {
            if (documentState != null)
            {
                documentState.PublishEnabled = false;
                documentState.StreamEnabled = false;
                documentState.NoodleProjectViewModel.ActivePanel = "share";
                documentState.ProgressReporter.ReportStreamFinished(conversionType);
            }

            // Cancellations and asset validation failures, including derived types, show no error
            // modal.
            if (ex is not OperationCanceledException and not AssetValidationException)
            {
                modalsHelper.ShowStreamError(ex);
            }
        }

        /// <summary>
        /// Always returns clear options built from the given flat scene state. ClearAsset is set
        /// only when the user accepts the conflict, and the return value tells whether they did.
        /// </summary>
        private bool ShowStreamConflictDialog(
            IEnumerable<DomainObject> flatSceneState,
            AssetValidationException assetValidationException,
            out AssetClearOptions assetClearOptions)
        {
            assetClearOptions = new AssetClearOptions(flatSceneState);

            if (modalsHelper.ShowStreamConflict(assetValidationException))
            {
                assetClearOptions.ClearAsset = true;
                return true;
            }

            logger.LogInformation("Stream conflict declined.");
            return false;
        }

        /// <summary>
        /// The Zalsavex2 path publishes into a model asset chosen or created by CreateModelTarget.
        /// The publisher starts from an empty sheet collection rather than the state's snapshot,
        /// and its finished callback selects the created model instead of a sheet set asset.
        /// </summary>
        private async Task<IStreamTask> CreateZalsavex2PublishTask(
            DocumentState state,
            FingerprintValidationOptions fingerprintOptions,
            PublishRecoveryOptions? recovery,
            CancellationToken cancellationToken)
        {
            // Runs before the project null check, so a new model object may already be built when
            // that check throws.
            var target = CreateModelTarget(state);
            var project = state.Project ?? throw new NullReferenceException("Domain project unset.");
            var sheetResolution = await userSettingsSyncManager.FetchSheetResolutionAsync(cancellationToken)
                ?? SheetResolution.M;
            var unitSettings = new UnitSettings(DomainUnit.Meter, DomainUnit.Inch);

            var info = StreamTaskCreationInfo.CreateForSheetSet(
                state.DocumentId,
                target.AssetId,
                target.AssetName,
                isZalsavex2: true);
            var options = new RevitSheetConversionOptions(
                state.Document,
                info.DocumentId,
                info.DocumentAssetId,
                unitSettings,
                sheetResolution);
            // Starts empty, so every sheet is produced fresh by this publisher.
            var sheets = new SheetAssets();
            var publisher = new Zalsavex2SheetPublisher(
                transport,
                standardLibraryService,
                mainThreadDispatcher,
                project,
                target,
                state.SheetSetManager,
                options,
                sheets,
                unitSettings.ToAlmetiaScale,
                loggerFactory.CreateLogger<Zalsavex2SheetPublisher>());
            var pendingConversions = await publisher.CreatePendingConversions(cancellationToken);

            return CreateStreamTask(
                info,
                project,
                publisher,
                pendingConversions.Items,
                state.ProgressReporter,
                state.CommentGraphicsManager,
                designAppConverter,
                fingerprintOptions,
                (i, g, r) => StreamTaskFinishedAction(state, r, g, i, recovery, () => SelectCreatedModel(state, i, target)),
                cancellationToken);
        }

        private static bool HasViewsToPublish(DocumentState state, bool isZalsavex2)
        {
            // The Zalsavex2 path needs at least one real ViewSheet among the ordered views; the
            // classic path only needs some selected view.
            return isZalsavex2
                ? state.SheetSetManager.GetOrderedViewList().Any(view => view is ViewSheet)
                : state.SheetSetManager.HasSelectedViews();
        }

        /// <summary>
        /// A non-empty geometry asset id reuses that model. Otherwise a trimmed, non-empty name is
        /// required and a new model is built on the main thread, because building it reads the
        /// Revit document. Example: "  Tower " becomes "Tower", while a blank or null name throws.
        /// </summary>
        private SheetPublishTarget CreateModelTarget(DocumentState state)
        {
            var modelName = (state.GeometryAsset.Name ?? string.Empty).Trim();
            if (state.GeometryAsset.Id != Guid.Empty)
            {
                return SheetPublishTarget.ExistingModel(FindSelectedModel(state, modelName));
            }

            if (modelName.Length == 0)
            {
                throw new InvalidOperationException("Sheet publish requires a Zalsavex model name.");
            }

            var modelId = PersistenceModelIdHelper.NewModelId(isZalsavex: true);
            DomainThreeDModelDynamicAsset? newModel = null;
            // newModel is assigned inside the dispatched lambda; the null-forgiving operator
            // relies on Invoke having run the lambda before it returns.
            mainThreadDispatcher.Invoke(() => newModel = CreateEmptyModel(state, modelId, modelName));
            return SheetPublishTarget.NewModel(newModel!);
        }

        /// <summary>
        /// Looks the model up in the view model's geometry assets by ObjectId. When it is not
        /// there, a placeholder carrying only the id, the trimmed name and IsModel is returned.
        /// </summary>
        private static DomainThreeDModelDynamicAsset FindSelectedModel(DocumentState state, string modelName)
        {
            var model = state.NoodleProjectViewModel.GeometryAssets
                            .FirstOrDefault(asset => asset.ObjectId == state.GeometryAsset.Id)
                        ?? new DomainThreeDModelDynamicAsset
                        {
                            ObjectId = state.GeometryAsset.Id,
                            Name = modelName,
                            IsModel = true,
                        };
            return model;
        }

        /// <summary>
        /// The new model starts at changeset version 0, takes its unit settings and true north
        /// angle from the Revit document, and is tagged with the project base point category.
        /// </summary>
        private static DomainThreeDModelDynamicAsset CreateEmptyModel(

            DocumentState state, Guid assetId, string assetName)
        {
            return new DomainThreeDModelDynamicAsset
            {
                ObjectId = assetId,
                Name = assetName,
                IsModel = true,
                ChangesetVersion = 0,
                ModelUnitSettings = RevitModelUnitSettingsMapper.FromDocument(state.Document),
                AngleToTrueNorth = state.Document.GetAngleToTrueNorth(),
                ExternalProperties = new DomainExternalProperties
                {
                    RevitCategoryValue = new DomainRevitCategoryValueData
                    {
                        Value = DomainRevitCategory.OST_ProjectBasePoint,
                    },
                },
            };
        }

        /// <summary>
        /// Existing models are already the selection, so only a newly created model is selected, as
        /// if it had been downloaded.
        /// </summary>
        private static void SelectCreatedModel(DocumentState state, StreamTaskCreationInfo taskInfo, SheetPublishTarget target)
        {
            if (!target.IsNewModel)
            {
                return;
            }

            state.GeometrySelection.Apply(new AssetSelectionIntent(
                AssetSelectionChangeReason.AssetDownloaded,
                taskInfo.DocumentAssetId,
                taskInfo.DocumentAssetName,
                taskInfo.DocumentId));
        }
    }
}
