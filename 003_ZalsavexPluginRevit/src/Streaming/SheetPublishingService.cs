/*
 * Turns a document's sheet set into a scheduled stream task and handles the result when that task
 * finishes. PublishSheets is the entry point. It checks printing and the selected views, then
 * prepares the project. On the legacy path it also rebuilds the snapshot to decide the clear
 * options. It then schedules the task that CreatePublishTask builds. CreatePublishTask branches on
 * the current IsZalsavex2 option: the legacy branch publishes the sheet set asset through
 * SheetSetPublisher, and the other publishes into a model target through Zalsavex2SheetPublisher.
 * Both branches end in CreateStreamTask. Its finish callback installs the published sheets,
 * rescales comments, applies ids and selection, or attempts a recovery pass that calls
 * PublishSheets again.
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
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.SheetSet;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.Snapshot;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Revit.Streaming
{
    /// <summary>
    /// Creates, runs, and processes results of sheet publishing stream tasks.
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
        /// Read through CurrentValue at every use, so a change to the options between calls can
        /// send later calls down the other publishing path.
        /// </summary>
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private readonly IBackendNotificationService notifications;
        private readonly ILoggerFactory loggerFactory;

        /// <summary>
        /// Every dependency passes through ThrowIfNull before it is stored in its field.
        /// </summary>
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
            this.elementFilterProvider = elementFilterProvider.ThrowIfNull(nameof(elementFilterProvider));
            this.revitCommentEditorIntegration = revitCommentEditorIntegration.ThrowIfNull(nameof(revitCommentEditorIntegration));
            this.modalsHelper = modalsHelper.ThrowIfNull(nameof(modalsHelper));
            this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull(nameof(mainThreadDispatcher));
            this.designAppConverter = designAppConverter.ThrowIfNull(nameof(designAppConverter));
            this.userSettingsSyncManager = userSettingsSyncManager.ThrowIfNull(nameof(userSettingsSyncManager));
            this.transport = transport.ThrowIfNull(nameof(transport));
            this.standardLibraryService = standardLibraryService.ThrowIfNull(nameof(standardLibraryService));
            this.s3Transport = s3Transport.ThrowIfNull(nameof(s3Transport));
            this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
            this.notifications = notifications.ThrowIfNull(nameof(notifications));
            this.loggerFactory = loggerFactory.ThrowIfNull(nameof(loggerFactory));
            this.logger = logger.ThrowIfNull(nameof(logger));
        }

        /// <summary>
        /// Builds the stream task for a document state, choosing the path from the current
        /// IsZalsavex2 option; clearOptions only reaches the legacy branch. In the legacy branch
        /// the finish callback gets the creation info, the publisher's sheets and the result, and
        /// selects through SelectSheetSetAsset.
        /// </summary>
        public async Task<IStreamTask?> CreatePublishTask(
            DocumentState state,
            FingerprintValidationOptions fingerprintOptions,
            AssetClearOptions clearOptions,
            CancellationToken cancellationToken,
            PublishRecoveryOptions? recovery = null)
        {
            state.ThrowIfNull(nameof(state));
            fingerprintOptions.ThrowIfNull(nameof(fingerprintOptions));

            if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
            {
                return await CreateZalsavex2PublishTask(state, fingerprintOptions, recovery, cancellationToken);
            }

            // A missing Project throws NullReferenceException here, before the resolution is
            // fetched or a publisher exists, so no task is built.
            return await CreatePublishTask(
                state.Document,
                state.DocumentId,
                state.Project ?? throw new System.NullReferenceException("Domain project unset."),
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
        /// Fetches the sheet resolution, builds the creation info that decides whether a new
        /// document id or a new asset is needed, and creates a SheetSetPublisher over the given
        /// sheets. It then awaits the publisher's pending conversions and passes them to
        /// CreateStreamTask together with the optional finish callback.
        /// </summary>
        public async Task<IStreamTask?> CreatePublishTask(
            Document document,
            System.Guid? documentId,
            DomainProject project,
            Guid sheetSetAssetId,
            string sheetSetAssetName,
            SheetAssets sheets,
            IStreamProgressReporter streamProgressReporter,
            ICommentGraphicsManager commentGraphicsManager,
            DesignAppConverter designAppConverter,
            SheetSetManager sheetSetManager,
            FingerprintValidationOptions fingerprintOptions,
            AssetClearOptions clearOptions,
            CancellationToken cancellationToken,
            Action<StreamTaskCreationInfo, SheetAssets, PublishResult>? finishedAction = null)
        {
            fingerprintOptions.ThrowIfNull(nameof(fingerprintOptions));

            // A null stored resolution falls back to 150 DPI; the Zalsavex2 path uses the same
            // fallback.
            SheetResolution sheetResolution = await userSettingsSyncManager.FetchSheetResolutionAsync(cancellationToken) ?? SheetResolution.DPI_150;

            UnitSettings unit = new UnitSettings(DomainUnit.Foot, DomainUnit.Meter);

            StreamTaskCreationInfo taskInfo = StreamTaskCreationInfo.CreateForSheetSet(
                documentId,
                sheetSetAssetId,
                sheetSetAssetName,
                coreOptionsMonitor.CurrentValue.IsZalsavex2);

            // A generated id is only logged here; OnStreamSuccess writes it to state.DocumentId,
            // and only after a successful or empty publish.
            if (taskInfo.ShouldCreateDocumentId)
            {
                logger.LogInformation("New document id is generated: {DocumentId} (will apply on success).", taskInfo.DocumentId);
            }

            if (!taskInfo.ShouldCreateAsset)
            {
                logger.LogInformation("Sheet set asset {Id} exists.", taskInfo.DocumentAssetId);
            }

            var publisher = new SheetSetPublisher(document, sheetSetManager, sheets, taskInfo,
                    unit, sheetResolution, clearOptions, sheetSetAssetId, mainThreadDispatcher, loggerFactory, streamProgressReporter);

            // The conversions are created before the task object exists, so cancellation or a
            // failure here stops task creation entirely.
            var pendingConversions = await publisher.CreatePendingConversions(cancellationToken);

            return CreateStreamTask(taskInfo, project, publisher, pendingConversions.Items,
                 streamProgressReporter, commentGraphicsManager, designAppConverter, fingerprintOptions, finishedAction, cancellationToken);
        }

        /// <summary>
        /// Builds the task through the state-based CreatePublishTask and hands the result directly
        /// to the document's scheduler.
        /// </summary>
        public async Task ScheduleStreamTask(
            DocumentState state,
            FingerprintValidationOptions fingerprintOptions,
            AssetClearOptions clearOptions,
            CancellationToken cancellationToken,
            PublishRecoveryOptions? recovery = null)
        {
            var task = await CreatePublishTask(state, fingerprintOptions, clearOptions, cancellationToken, recovery);
            state.StreamTaskScheduler.ScheduleTask(task);
        }

        /// <summary>
        /// Returns true once the task is scheduled, and false when a precondition stops it or any
        /// step throws. Exceptions never escape: they are logged and routed to ShowStreamError.
        /// Because the null check on state sits inside the try, a null state also reaches
        /// ShowStreamError, which accepts null.
        /// </summary>
        public async Task<bool> PublishSheets(DocumentState state, PublishRecoveryOptions? recovery = null)
        {
            try
            {
                state.ThrowIfNull(nameof(state));

                // Print availability is checked only for an in-session sheet set. The dialog runs
                // on a pool thread, so false is returned without waiting for the user.
                if (state.SheetSetManager.IsInSessionSheetSet && !state.SheetSetManager.TryEnsurePrintAvailable())
                {
                    _ = Task.Run(() => this.modalsHelper.ShowPrintServiceUnavailable());
                    return false;
                }

                bool isZalsavex2 = coreOptionsMonitor.CurrentValue.IsZalsavex2;
                // The view check runs through the main-thread dispatcher because it reads the
                // sheet set manager's views.
                bool hasViews = this.mainThreadDispatcher.Invoke(() => HasViewsToPublish(state, isZalsavex2));
                if (!hasViews)
                {
                    _ = Task.Run(() => this.modalsHelper.ShowEmptySheetSetNotAllowed());
                    return false;
                }

                // Callers without recovery options get Default. The same instance later reaches
                // the finish callback, so a recovery pass can start from it.
                if (recovery is null)
                {
                    recovery = PublishRecoveryOptions.Default;
                }

                // Project creation and the wait for sheet set reconstruction both observe the
                // sheet set token, so cancelling it stops publishing before any task is created.
                await state.CreateZalsavexProjectIfNotExists(isZalsavex2, state.SheetSetCancellationTokenSource.Token);
                await state.WaitForSheetSetReconstruction(state.SheetSetCancellationTokenSource.Token);

                // Whether fingerprints are checked comes from the recovery options; the
                // fingerprint value is taken once, here.
                FingerprintValidationOptions fingerprintOptions = new FingerprintValidationOptions(recovery.CheckFingerprints, FingerprintHelper.GetFingerprint());
                AssetClearOptions overwriteAssetClearOptions;
                if (isZalsavex2)
                {
                    // Zalsavex2 skips snapshot reconstruction entirely and publishes with default
                    // clear options.
                    overwriteAssetClearOptions = new AssetClearOptions();
                }
                else
                {
                    // On the legacy path, the snapshot rebuild decides whether the asset is
                    // cleared. When recovery carries OverwriteOptions, those options come back
                    // with only FlatSceneState refreshed.
                    var snapshotRebuilder = new RevitSheetsSnapshotRebuilder(transport, fingerprintOptions, loggerFactory.CreateLogger<RevitSheetsSnapshotRebuilder>());
                    overwriteAssetClearOptions = await ReconstructSnapshot(snapshotRebuilder, state, recovery.OverwriteOptions);
                }

                // The rebuilder was given this same options object. The stream task receives it
                // with the check switched off, after the snapshot pass has used it.
                fingerprintOptions.CheckFingerprints = false;
                await this.ScheduleStreamTask(state, fingerprintOptions, overwriteAssetClearOptions, state.SheetSetCancellationTokenSource.Token, recovery);
                return true;
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, "{Method}: Failed to publish sheets.", nameof(PublishSheets));
                this.ShowStreamError(state, ex, ConversionType.Sheets);
                return false;
            }
        }

        /// <summary>
        /// Publishes into a model target from CreateModelTarget instead of the sheet set asset. The
        /// creation info is built with the Zalsavex2 flag set, and the conversion options carry the
        /// document ids, units and resolution. The finish callback selects only a model created by
        /// this publish.
        /// </summary>
        private async Task<IStreamTask?> CreateZalsavex2PublishTask(
            DocumentState state,
            FingerprintValidationOptions fingerprintOptions,
            PublishRecoveryOptions recovery,
            CancellationToken cancellationToken)
        {
            // The target is resolved before the Project check, so a new empty model can already be
            // created on the main thread when Project turns out to be null.
            SheetPublishTarget target = CreateModelTarget(state);
            DomainProject project = state.Project ?? throw new System.NullReferenceException("Domain project unset.");

            SheetResolution sheetResolution = await userSettingsSyncManager.FetchSheetResolutionAsync(cancellationToken) ?? SheetResolution.DPI_150;

            UnitSettings unit = new UnitSettings(DomainUnit.Foot, DomainUnit.Meter);

            StreamTaskCreationInfo taskInfo = StreamTaskCreationInfo.CreateForSheetSet(
                state.DocumentId,
                target.AssetId,
                target.AssetName,
                true);

            RevitSheetConversionOptions conversionOptions = new RevitSheetConversionOptions(
                state.Document,
                taskInfo.DocumentId,
                taskInfo.DocumentAssetId,
                unit,
                sheetResolution);

            // The legacy publisher receives the current SheetSetData sheets, while this publisher
            // starts from a new, empty collection.
            SheetAssets legacySheetAssets = new SheetAssets();

            var publisher = new Zalsavex2SheetPublisher(transport, standardLibraryService, mainThreadDispatcher,
                                                     project, target, state.SheetSetManager,
                                                     conversionOptions, legacySheetAssets, unit.ToAlmetiaScale, loggerFactory.CreateLogger<Zalsavex2SheetPublisher>());
            var pendingConversions = await publisher.CreatePendingConversions(cancellationToken);

            IStreamTask task = CreateStreamTask(taskInfo, project, publisher, pendingConversions.Items,
                state.ProgressReporter, state.CommentGraphicsManager, designAppConverter, fingerprintOptions,
                (i, g, r) => StreamTaskFinishedAction(state, r, g, i, recovery, () => SelectCreatedModel(state, i, target)),
                cancellationToken);
            return task;
        }

        /// <summary>
        /// Called only through the main-thread dispatcher in PublishSheets. On the legacy path, any
        /// selected view is enough.
        /// </summary>
        private static bool HasViewsToPublish(DocumentState state, bool isZalsavex2)
        {
            if (!isZalsavex2)
            {
                return state.SheetSetManager.HasSelectedViews();
            }

            // Zalsavex2 publishes only sheets, so at least one ViewSheet must be present among the
            // ordered views. The legacy path accepts any selected view.
            return state.SheetSetManager.GetOrderedViewList().Any(view => view is ViewSheet);
        }

        /// <summary>
        /// Decides the target from the selected geometry asset. If its Id is set, the existing
        /// model is used. If the Id is empty and the name is "  ", the name trims to "" and this
        /// throws. If the Id is empty and the name is " Tower ", a new model "Tower" with a fresh
        /// id is built.
        /// </summary>
        private SheetPublishTarget CreateModelTarget(DocumentState state)
        {
            string modelName = (state.GeometryAsset.Name ?? string.Empty).Trim();
            if (state.GeometryAsset.Id != System.Guid.Empty)
            {
                return SheetPublishTarget.ExistingModel(FindSelectedModel(state, modelName));
            }

            if (modelName.Length == 0)
            {
                throw new System.InvalidOperationException("Sheet publish requires a Zalsavex model name.");
            }

            System.Guid modelId = PersistenceModelIdHelper.NewModelId(true);
            DomainThreeDModelDynamicAsset? newModel = null;
            // Created through the dispatcher because CreateEmptyModel reads the Revit document's
            // units and true north angle. The captured local carries the model out of the
            // delegate.
            mainThreadDispatcher.Invoke(() => newModel = CreateEmptyModel(state, modelId, modelName));
            return SheetPublishTarget.NewModel(newModel!);
        }

        /// <summary>
        /// Prefers the matching entry in the view model's geometry assets. If there is none, it
        /// returns a minimal stub holding only the selected id, the trimmed name and the model
        /// flag.
        /// </summary>
        private static DomainThreeDModelDynamicAsset FindSelectedModel(DocumentState state, string modelName)
        {
            DomainThreeDModelDynamicAsset? model = state.NoodleProjectViewModel.GeometryAssets.FirstOrDefault(asset => asset.ObjectId == state.GeometryAsset.Id);
            if (model is not null)
            {
                return model;
            }

            return new DomainThreeDModelDynamicAsset
            {
                ObjectId = state.GeometryAsset.Id,
                Name = modelName,
                IsModel = true,
            };
        }

        /// <summary>
        /// A new model starts at changeset version 0, takes its unit settings and true north angle
        /// from the document, and is tagged with the RvtLinks category.
        /// </summary>
        private static DomainThreeDModelDynamicAsset CreateEmptyModel(DocumentState state, Guid assetId, string assetName)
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
                        Value = DomainRevitCategory.RvtLinks,
                    },
                },
            };
        }

        /// <summary>
        /// Each task gets its own progress notification service. The finish wrapper reads
        /// publisher.Sheets when the task reports its result, not when the task is built, so the
        /// callback sees the sheets as the publisher left them. A null finishedAction leaves
        /// FinishedAction null.
        /// </summary>
        private SheetSetStreamTask CreateStreamTask(StreamTaskCreationInfo info, DomainProject project, ISheetPublisher publisher,
            IEnumerable<IPendingConversion> pendingConversions, IStreamProgressReporter? streamProgressReporter,
            ICommentGraphicsManager commentGraphicsManager, DesignAppConverter? designAppConverter,
            FingerprintValidationOptions fingerprintOptions, Action<StreamTaskCreationInfo, SheetAssets, PublishResult>? finishedAction,
            CancellationToken cancellationToken)
        {
            var progressUpdatesNotificationService = new PluginProgressUpdatesNotificationService(this.notifications, this.logger);

            return new SheetSetStreamTask(
                info.DocumentAssetId,
                project,
                ConversionType.Sheets,
                pendingConversions,
                publisher,
                designAppConverter,
                streamProgressReporter,
                this.transport,
                this.s3Transport,
                commentGraphicsManager,
                this.revitCommentEditorIntegration,
                this.mainThreadDispatcher,
                this.coreOptionsMonitor.CurrentValue,
                progressUpdatesNotificationService,
                this.loggerFactory.CreateLogger<SheetSetStreamTask>(),
                cancellationToken)
            {
                DocumentId = info.DocumentId,
                FingerprintValidationOptions = fingerprintOptions,
                FinishedAction = finishedAction is null ? null : (r) => finishedAction(info, publisher.Sheets, r),
            };
        }

        /// <summary>
        /// Rebuilds the snapshot under the document's main token and turns the outcome into clear
        /// options. Given overwrite options are returned with the rebuilt FlatSceneState. Otherwise
        /// new options clear the asset only when the rebuilder reports it out of date.
        /// </summary>
        internal async Task<AssetClearOptions> ReconstructSnapshot(
            RevitSheetsSnapshotRebuilder snapshotRebuilder,
            DocumentState state,
            AssetClearOptions? overwriteAssetClearOptions = null)
        {
            AssetClearOptions assetClearOptions = new AssetClearOptions();
            try
            {
                using (new TimeMeasurement("Snapshot reconstruction", this.logger))
                {
                    bool isAssetUpToDate = await snapshotRebuilder.Reconstruct(state, state.CancellationTokenSource.Token);
                    // With overwrite options, the up-to-date result is ignored and ClearAsset
                    // keeps whatever the caller set.
                    if (overwriteAssetClearOptions != null)
                    {
                        overwriteAssetClearOptions.FlatSceneState = snapshotRebuilder.FlatSceneState;
                        return overwriteAssetClearOptions;
                    }
                    else
                    {
                        // For example, if Reconstruct returns false, ClearAsset becomes true and
                        // the stream task clears the asset before publishing.
                        assetClearOptions.ClearAsset = !isAssetUpToDate;
                        assetClearOptions.FlatSceneState = snapshotRebuilder.FlatSceneState;
                    }
                }
            }
            catch (DocumentIdValidationException ex)
            {
                // A document id mismatch is offered to the user as a conflict. Accepting yields
                // options with ClearAsset true and the rebuilder's FlatSceneState. Declining
                // rethrows, and that rethrow leaves through this catch only, so the general catch
                // below does not log it.
                if (!this.ShowStreamConflictDialog(snapshotRebuilder.FlatSceneState, ex, out assetClearOptions))
                {
                    throw;
                }
            }
            catch (System.Exception ex)
            {
                // Any other failure is logged and rethrown unchanged to PublishSheets, which shows
                // the error.
                logger.LogError(ex, "Snapshot reconstruction failed.");
                throw;
            }

            return assetClearOptions;
        }

        /// <summary>
        /// On success or nothing-to-publish, the published sheets replace SheetSetData.Sheets
        /// before comments are updated. This lets GetResizedSheets compare the previous collection
        /// against the new one.
        /// </summary>
        private void StreamTaskFinishedAction(DocumentState state, PublishResult result, SheetAssets newSheets, StreamTaskCreationInfo taskInfo,
                                              PublishRecoveryOptions? recovery, Action selectPublishedAsset)
        {
            selectPublishedAsset.ThrowIfNull(nameof(selectPublishedAsset));
            logger.LogTrace("Stream task finished.");
            if (result.IsSuccess || result.IsNothingToPublish)
            {
                var oldSheets = state.SheetSetData.Sheets;
                state.SheetSetData.Sheets = newSheets;
                UpdateComments(state, oldSheets);
            }

            this.StreamFinished(state, result, taskInfo, recovery, selectPublishedAsset);
        }

        /// <summary>
        /// Success and nothing-to-publish go to OnStreamSuccess. A non-cancelled failure with an
        /// exception tries recovery first and falls back to OnStreamFail. A cancelled result, or a
        /// failure without an exception, changes nothing. Exceptions from these handlers are logged
        /// and not rethrown.
        /// </summary>
        private void StreamFinished(DocumentState state, PublishResult result, StreamTaskCreationInfo taskInfo,
                                   PublishRecoveryOptions? recovery, Action selectPublishedAsset)
        {
            try
            {
                if (result.IsSuccess || result.IsNothingToPublish)
                {
                    OnStreamSuccess(state, taskInfo, selectPublishedAsset);
                }
                else if (!result.IsCancelled && result.Exception is not null)
                {
                    if (!TryRecoverAndRepublish(state, result.Exception, recovery))
                    {
                        OnStreamFail(state, result.Exception);
                    }
                }
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, "Failed to process sheet stream results.");
            }
        }

        private void OnStreamSuccess(DocumentState state, StreamTaskCreationInfo taskInfo, Action selectPublishedAsset)
        {
            // The document id is replaced only when the task info asked for a new id and that id
            // is not empty.
            if (taskInfo.ShouldCreateDocumentId && taskInfo.DocumentId != System.Guid.Empty)
            {
                state.DocumentId = taskInfo.DocumentId;
                this.logger.LogInformation("New document id {DocumentId} is applied for the document.", state.DocumentId);
            }

            if (state.StorageDataSaveRequired)
            {
                state.NotifySaveDocumentStorageData();
            }

            // Selection runs before the stream config is stored under the task's document id;
            // publishing is then disabled.
            selectPublishedAsset();
            userSettingsSyncManager.AddOrUpdateStreamConfig(taskInfo.DocumentId, new ProjectStreamConfig(state.Project, state.ProjectBoardId));
            state.PublishEnabled = false;
        }

        /// <summary>
        /// Example: a newly created asset, or an existing one whose DocumentId differs from the
        /// task's, moves the sheet selection to the published asset; otherwise the selection is
        /// left as is.
        /// </summary>
        private static void SelectSheetSetAsset(DocumentState state, StreamTaskCreationInfo taskInfo)
        {
            if (taskInfo.ShouldCreateAsset || state.SheetSetAsset.DocumentId != taskInfo.DocumentId)
            {
                state.SheetSelection.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.PublishCommitted, taskInfo.DocumentAssetId, taskInfo.DocumentAssetName, taskInfo.DocumentId));
            }
        }

        /// <summary>
        /// Publishing into an existing model leaves the geometry selection unchanged.
        /// </summary>
        private static void SelectCreatedModel(DocumentState state, StreamTaskCreationInfo taskInfo, SheetPublishTarget target)
        {
            if (!target.IsNewModel)
            {
                return;
            }

            state.GeometrySelection.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.PublishCommitted, taskInfo.DocumentAssetId, taskInfo.DocumentAssetName, taskInfo.DocumentId));
        }

        /// <summary>
        /// Returns whether TryRecover took over; false lets StreamFinished fall back to
        /// OnStreamFail.
        /// </summary>
        private bool TryRecoverAndRepublish(DocumentState state, System.Exception exception, PublishRecoveryOptions? currentRecovery)
        {
            return PublishRecoveryOptions.TryRecover(
                exception,
                currentRecovery,
                ConversionType.Sheets,
                state.ProgressReporter,
                logger,
                asset =>
                {
                    // Recovery shows the conflict dialog with an empty flat scene state; declining
                    // returns null instead of an overwrite pass.
                    if (!ShowStreamConflictDialog(Enumerable.Empty<DomainObject>(), asset, out var options))
                    {
                        return null;
                    }

                    // Accepting turns the dialog's clear options into an overwrite recovery pass.
                    return PublishRecoveryOptions.OverwritePassWith(options);
                },
                recovery => _ = PublishSheets(state, recovery),
                () =>
                {
                    // This callback disables both streaming and publishing for the document.
                    state.StreamEnabled = false;
                    state.PublishEnabled = false;
                });
        }

        /// <summary>
        /// Logs the failure, shows it to the user and disables streaming and publishing.
        /// </summary>
        private void OnStreamFail(DocumentState state, System.Exception ex)
        {
            this.logger.LogError(ex, "Stream failed.");
            this.modalsHelper.ShowStreamError(ex);
            state.StreamEnabled = false;
            state.PublishEnabled = false;
        }

        /// <summary>
        /// Pairs the previous sheets with the ones now in SheetSetData and requests a 2D comment
        /// rescale for each pair whose view still exists and has comments. When any pair was found,
        /// comment graphics are revalidated and a hidden editor is closed on the main thread.
        /// Failures are logged and never reach StreamFinished.
        /// </summary>
        private void UpdateComments(DocumentState state, IEnumerable<SheetAsset> gridSnapshot)
        {
            try
            {
                var updatedSheets = this.mainThreadDispatcher.Invoke(() => GetResizedSheets(state, gridSnapshot))
                    ?? Enumerable.Empty<(SheetAsset NewSheet, SheetAsset OldSheet)>();
                foreach (var (newSheet, oldSheet) in updatedSheets)
                {
                    // Sheets whose view no longer resolves to a View element are skipped.
                    View? view = state.Document.GetElement(oldSheet.ViewId) as View;
                    if (view is not null && state.CommentsManager.ViewHasComments(view.Id))
                    {
                        logger.LogInformation("Image size changed for view with id {Id} and title {Title}. Updating comments...", oldSheet.ViewId, view.Title);
                        state.CommentsManager.Request2DCommentsScale(newSheet, oldSheet);
                    }
                }

                // This enumerates the pairs a second time, so the comparison in GetResizedSheets
                // runs again.
                if (updatedSheets.Any())
                {
                    mainThreadDispatcher.Invoke(() =>
                    {
                        state.CommentGraphicsManager.ValidateGraphics();
                        revitCommentEditorIntegration.ForceCloseEditorIfHidden();
                    });
                }
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, "Failed to update comments for published views.");
            }
        }

        /// <summary>
        /// Matches each snapshot sheet to the current sheet with the same ViewId. A pair counts as
        /// changed when the width or height differs by IsEqualTo, or when both transforms exist and
        /// are not AlmostEqual. Example: 1000×700 against 2000×1400 is yielded, while equal sizes
        /// with one transform null are not. The first tuple element is the snapshot entry and the
        /// second is the current one. As an iterator, it compares only when enumerated.
        /// </summary>
        private static IEnumerable<(SheetAsset NewSheet, SheetAsset OldSheet)> GetResizedSheets(DocumentState state, IEnumerable<SheetAsset> gridSnapshot)
        {
            SheetAssets actualSheets = state.SheetSetData.Sheets;
            foreach (var sheet in gridSnapshot)
            {
                SheetAsset? actualSheet = actualSheets.FirstOrDefault(c => c.ViewId == sheet.ViewId);
                if (actualSheet is not null && (!actualSheet.Size.Width.IsEqualTo(sheet.Size.Width) || !actualSheet.Size.Height.IsEqualTo(sheet.Size.Height)
                    || (actualSheet.ModelToProjectionTransform is not null && sheet.ModelToProjectionTransform is not null && !actualSheet.ModelToProjectionTransform.AlmostEqual(sheet.ModelToProjectionTransform))))
                {
                    yield return (sheet, actualSheet);
                }
            }
        }

        /// <summary>
        /// Disables publishing and streaming, switches the panel to "share" and reports the stream
        /// finished. Cancellations and AssetValidationException get no error modal.
        /// </summary>
        private void ShowStreamError(DocumentState? documentState, System.Exception ex, ConversionType conversionType)
        {
            if (documentState is not null)
            {
                documentState.PublishEnabled = false;
                documentState.StreamEnabled = false;
                documentState.NoodleProjectViewModel.ActivePanel = "share";
                documentState.ProgressReporter.ReportStreamFinished(conversionType);
            }

            if (ex is not System.OperationCanceledException && ex is not AssetValidationException)
            {
                this.modalsHelper.ShowStreamError(ex);
            }
        }

        /// <summary>
        /// The clear options always carry the given flat scene state. ClearAsset is set to true
        /// only when the user accepts the conflict, and the return value tells whether they did.
        /// </summary>
        private bool ShowStreamConflictDialog(IEnumerable<Core.Models.Domain.DomainObject> flatSceneState, AssetValidationException assetValidationException, out AssetClearOptions assetClearOptions)
        {
            assetClearOptions = new AssetClearOptions(flatSceneState);
            if (this.modalsHelper.ShowStreamConflict(assetValidationException))
            {
                assetClearOptions.ClearAsset = true;
                return true;
            }
            else
            {
                this.logger.LogInformation("Stream conflict declined.");
                return false;
            }
        }
    }
}
