/*
 * Holds the per-document state for one open Revit document. The constructor wires together the
 * comment subsystem (repository, graphics manager, operations scheduler, backend monitor, comments
 * manager), the view and sheet-set managers, and two asset selection coordinators. It then reads
 * the stored document data and fills the 3D view and sheet-set lists. Changes to this object's
 * properties are mirrored into NoodleProjectViewModel through OnPropertyChanged. A change in
 * either asset selection starts UpdateComments. UpdateComments cancels the previous load for that
 * asset, removes its marks, rebuilds the sheet snapshot under a semaphore when needed, and then
 * requests comments from the backend. Dispose detaches every handler the constructor attached
 * before it disposes the owned objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Models;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Metadata;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.Resources;
using Zalsavex.Plugin.Revit.Schemas;
using Zalsavex.Plugin.Revit.Snapshot;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Zalsavex.Plugin.Revit.Transactions;
using Zalsavex.Plugin.Revit.UI;
using ErrorMessages = Zalsavex.Plugin.Resources.ErrorMessages;

namespace Zalsavex.Plugin.Revit.Models
{
    /// <summary>
    /// Extends StreamingState with Revit-specific data; GeometrySelection, GeometryAsset, Project,
    /// DocumentId and the storage helpers used here come from that base type.
    /// </summary>
    internal class DocumentState : StreamingState, IDisposable
    {
        private readonly ZalsavexMetadataSchema zalsavexMetadataSchema;
        private readonly DocumentStorageSerializer documentStorageSerializer;
        private readonly IMainThreadDispatcher mainThreadDispatcher;
        private readonly MetadataManager metadataManager;
        private readonly ModalsHelper modalsHelper;
        private readonly ITransport transport;
        private readonly IRevitCommentEditorIntegration revitCommentEditorIntegration;
        private readonly CommentEditorViewModel commentEditorViewModel;

        /// <summary>
        /// A single-slot gate (initial and maximum count 1), so only one sheet-set snapshot
        /// reconstruction runs at a time; WaitForSheetSetReconstruction also uses it to wait until
        /// that run has finished.
        /// </summary>
        private readonly SemaphoreSlim updateCommentsSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Created after the storage read in the constructor and raised by
        /// NotifySaveDocumentStorageData.
        /// </summary>
        private readonly SaveDocumentStorageExternalEvent saveDocumentStorageDataEvent;

        /// <summary>
        /// Backing fields for the four lazily created token sources below; each covers its own
        /// scope, so cancelling one leaves the others running.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private CancellationTokenSource sheetSetCancellationTokenSource;

        private CancellationTokenSource modelCommentsCancellationTokenSource;
        private CancellationTokenSource sheetSetCommentsCancellationTokenSource;

        /// <summary>
        /// Backing fields for the bound lists and selections; they are written only through
        /// SetProperty so OnPropertyChanged can forward changes to the view model.
        /// </summary>
        private IEnumerable<RevitViewOrSheetSetItem> views3d;
        private IEnumerable<RevitViewOrSheetSetItem> sheetSets;
        private RevitViewOrSheetSetItem active3dView;
        private RevitViewOrSheetSetItem activeSheetSet;

        public DocumentState(
            Document document,
            ZalsavexMetadataSchema zalsavexMetadataSchema,
            DocumentStorageSerializer documentStorageSerializer,
            RevitTransactionsService revitTransactionsService,
            IServiceProvider serviceProvider,
            ITransport transport,
            NoodleViewModel noodleViewModel,
            ModalsHelper modalsHelper,
            IMainThreadDispatcher mainThreadDispatcher,
            StreamTaskScheduler streamTaskScheduler,
            StreamProgressReporter progressReporter,
            DocumentStateManager documentStateManager,
            MetadataManager metadataManager,
            CommentEditorViewModel commentEditorViewModel,
            IRevitCommentEditorIntegration revitCommentEditorIntegration,
            IUserCredentialsProvider userCredentialsProvider,
            ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<DocumentState>())
        {
            // The base constructor has already been given a logger built from this factory; the
            // remaining checks reject null dependencies before any of them is stored.
            loggerFactory.ThrowIfNull(nameof(loggerFactory));
            this.zalsavexMetadataSchema = zalsavexMetadataSchema.ThrowIfNull(nameof(zalsavexMetadataSchema));
            this.documentStorageSerializer =
                documentStorageSerializer.ThrowIfNull(nameof(documentStorageSerializer));
            this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull(nameof(mainThreadDispatcher));
            this.metadataManager = metadataManager.ThrowIfNull(nameof(metadataManager));
            this.modalsHelper = modalsHelper.ThrowIfNull(nameof(modalsHelper));
            this.transport = transport.ThrowIfNull(nameof(transport));
            this.revitCommentEditorIntegration = revitCommentEditorIntegration.ThrowIfNull(
                nameof(revitCommentEditorIntegration));
            this.commentEditorViewModel = commentEditorViewModel.ThrowIfNull(nameof(commentEditorViewModel));

            Document = document.ThrowIfNull(nameof(document));
            // The second argument is the other unit of this pairing; only the first one (internal
            // feet) is explained by Revit itself.
            Units = new UnitSettings(
                DomainUnit.Foot, // Revit's internal units stores the length value in feet.
                DomainUnit.Meter);
            StreamTaskScheduler = streamTaskScheduler;
            ProgressReporter = progressReporter;

            // The repository is created first because the graphics manager, scheduler, monitor and
            // comments manager all receive this same instance and share its comment set.
            CommentsRepository = new RevitCommentsRepository();
            CommentGraphicsManager = new RevitCommentGraphicsManager(
                document,
                noodleViewModel,
                CommentsRepository,
                serviceProvider.GetRequiredService<RevitAddinContentLocator>());
            AsyncExternalEvent = new AsyncActionExternalEvent();
            CommentOperationsScheduler = new RevitCommentOperationsScheduler(
                document,
                CommentGraphicsManager,
                CommentsRepository,
                transport,
                serviceProvider,
                modalsHelper,
                documentStateManager,
                revitCommentEditorIntegration,
                loggerFactory.CreateLogger<RevitCommentOperationsScheduler>());
            // Receives this state object itself along with the shared repository and scheduler, so
            // incoming backend comments land in the same store that the managers draw from.
            BackendCommentMonitor = new RevitBackendCommentMonitor(
                this,
                CommentsRepository,
                CommentOperationsScheduler,
                transport,
                serviceProvider.GetRequiredService<IBackendNotificationService>(),
                serviceProvider.GetRequiredService<IOptionsMonitor<CorePluginOptions>>(),
                loggerFactory.CreateLogger<RevitBackendCommentMonitor>());

            CommentsManager = new CommentsManager(
                document,
                this,
                revitCommentEditorIntegration,
                CommentsRepository,
                CommentOperationsScheduler,
                CommentGraphicsManager,
                noodleViewModel,
                modalsHelper,
                userCredentialsProvider,
                loggerFactory.CreateLogger<CommentsManager>());
            CategoriesStateManager = new CategoriesStateManager(document, loggerFactory.CreateLogger<CategoriesStateManager>());
            ImageTypeManager = new ImageTypeManager(document, loggerFactory.CreateLogger<ImageTypeManager>());
            PublishViewManager = new PublishViewManager(document, revitTransactionsService, loggerFactory.CreateLogger<PublishViewManager>());
            SheetSetManager = new SheetSetManager(document, revitTransactionsService, loggerFactory.CreateLogger<SheetSetManager>());
            // Detached again in Dispose; every event subscription made in this constructor has a
            // matching removal there.
            SheetSetManager.ViewSetIdChanged += OnSheetSetManagerViewSetIdChanged;
            MentionedUsers = new MentionableUsers(transport, loggerFactory.CreateLogger<MentionableUsers>());
            MentionedUsers.UserListRefreshed += OnMentionedUsersUpdated;

            // The default-name callback is passed as a delegate, so the name is computed when the
            // coordinator asks for it and reflects the sheet set active at that moment.
            SheetSelection = new AssetSelectionCoordinator(
                GetDefaultSheetSetAssetName,
                logger);

            // Attached before the storage read and the list updates at the end of the constructor,
            // so the property changes made there already reach the view model.
            PropertyChanged += OnPropertyChanged;

            NoodleProjectViewModel = ActivatorUtilities.CreateInstance<RevitNoodleProjectViewModel>(
                serviceProvider,
                noodleViewModel,
                ProgressReporter);
            // Both coordinators are handed to the project view model, so a selection made in the
            // UI and one made through Apply go through the same coordinator.
            NoodleProjectViewModel.BindAssetSelection(
                GeometrySelection,
                SheetSelection);
            // Every selection change for either asset reloads that asset's comments through
            // UpdateComments.
            GeometrySelection.SelectionChanged += OnCoordinatorGeometrySelectionChanged;
            SheetSelection.SelectionChanged += OnCoordinatorSheetSelectionChanged;
            NoodleProjectViewModel.PropertyChanged += OnProjectViewModelPropertyChanged;

            // Runs after all subscriptions are in place; a missing or unreadable storage entry
            // leaves HasStorageData false instead of throwing.
            HasStorageData = TryReadStorage();

            saveDocumentStorageDataEvent = new SaveDocumentStorageExternalEvent();

            // The lists are filled before the active items are chosen, because UpdateActive3dView
            // falls back to an entry of Views3d.
            Update3dViews();
            UpdateSheetSets();
            UpdateActive3dView();
            UpdateActiveSheetSet();
        }

        public IStreamProgressReporter ProgressReporter { get; }
        public AssetSelectionCoordinator SheetSelection { get; }
        public NoodleProjectViewModel NoodleProjectViewModel { get; }

        /// <summary>
        /// Read straight from the coordinator each time, so it always reflects the latest applied
        /// selection.
        /// </summary>
        public AssetSelectionSnapshot SheetSetAsset => SheetSelection.Snapshot;
        public SheetSetData SheetSetData { get; } = new SheetSetData();

        public ModelData ModelData { get; } = new ModelData();

        /// <summary>
        /// True once either asset has a non-empty id; for example, a published geometry asset with
        /// no sheet asset still counts.
        /// </summary>
        public bool HasPublishedAsset => SheetSetAsset.Id != Guid.Empty || GeometryAsset.Id != Guid.Empty;

        public Document Document { get; }

        public UnitSettings Units { get; }

        public PublishViewManager PublishViewManager { get; }
        internal ICommentGraphicsManager CommentGraphicsManager { get; }
        internal CommentsManager CommentsManager { get; }

        internal CategoriesStateManager CategoriesStateManager { get; }

        internal AsyncActionExternalEvent AsyncExternalEvent { get; }
        internal RevitBackendCommentMonitor BackendCommentMonitor { get; }
        internal RevitCommentOperationsScheduler CommentOperationsScheduler { get; }
        internal RevitCommentsRepository CommentsRepository { get; }
        internal ImageTypeManager ImageTypeManager { get; }
        internal SheetSetManager SheetSetManager { get; }
        internal MentionableUsers MentionedUsers { get; }

        /// <summary>
        /// Replaced as a whole list by Update3dViews; assigning a new instance is what raises the
        /// change that the UI binds to.
        /// </summary>
        internal IEnumerable<RevitViewOrSheetSetItem> Views3d
        {
            get => views3d;
            set => SetProperty(ref views3d, value);
        }

        internal IEnumerable<RevitViewOrSheetSetItem> SheetSets
        {
            get => sheetSets;
            set => SetProperty(ref sheetSets, value);
        }

        internal RevitViewOrSheetSetItem Active3dView
        {
            get => active3dView;
            set => SetProperty(ref active3dView, value);
        }

        internal RevitViewOrSheetSetItem ActiveSheetSet
        {
            get => activeSheetSet;
            set => SetProperty(ref activeSheetSet, value);
        }

        internal StreamTaskScheduler StreamTaskScheduler { get; }

        /// <summary>
        /// Lazily created on first read, and replaced when the current source has been cancelled.
        /// Example: after Cancel, the next read disposes the old source and returns a new one,
        /// while code still holding the old token keeps seeing it as cancelled. Disposal of a
        /// source that was never cancelled happens only in Dispose.
        /// </summary>
        internal CancellationTokenSource CancellationTokenSource
        {
            get
            {
                if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
                {
                    return cancellationTokenSource;
                }

                cancellationTokenSource?.Dispose();
                cancellationTokenSource = new CancellationTokenSource();

                return cancellationTokenSource;
            }
        }

        /// <summary>
        /// Same replace-when-cancelled rule as CancellationTokenSource, for sheet-set work.
        /// </summary>
        internal CancellationTokenSource SheetSetCancellationTokenSource
        {
            get
            {
                if (sheetSetCancellationTokenSource != null && !sheetSetCancellationTokenSource.IsCancellationRequested)
                {
                    return sheetSetCancellationTokenSource;
                }

                sheetSetCancellationTokenSource?.Dispose();
                sheetSetCancellationTokenSource = new CancellationTokenSource();

                return sheetSetCancellationTokenSource;
            }
        }

        /// <summary>
        /// Token scope for loading comments on the geometry asset; UpdateComments and
        /// GetCommentsCancellationTokenSource pick it for the model side.
        /// </summary>
        internal CancellationTokenSource ModelCommentsCancellationTokenSource
        {
            get
            {
                if (modelCommentsCancellationTokenSource != null && !modelCommentsCancellationTokenSource.IsCancellationRequested)
                {
                    return modelCommentsCancellationTokenSource;
                }

                modelCommentsCancellationTokenSource?.Dispose();
                modelCommentsCancellationTokenSource = new CancellationTokenSource();

                return modelCommentsCancellationTokenSource;
            }
        }

        /// <summary>
        /// Token scope for loading comments on the sheet-set asset; UpdateComments and
        /// GetCommentsCancellationTokenSource pick it for the sheet side.
        /// </summary>
        internal CancellationTokenSource SheetSetCommentsCancellationTokenSource
        {
            get
            {
                if (sheetSetCommentsCancellationTokenSource != null &&
                    !sheetSetCommentsCancellationTokenSource.IsCancellationRequested)
                {
                    return sheetSetCommentsCancellationTokenSource;
                }

                sheetSetCommentsCancellationTokenSource?.Dispose();
                sheetSetCommentsCancellationTokenSource = new CancellationTokenSource();

                return sheetSetCommentsCancellationTokenSource;
            }
        }

        /// <summary>
        /// Keeps no value of its own: reads and writes go to the project view model, whose
        /// OrganizationId change triggers a mentionable-users refresh.
        /// </summary>
        public override Guid? OrganizationId
        {
            get => NoodleProjectViewModel.OrganizationId;
            set => NoodleProjectViewModel.OrganizationId = value;
        }

        public Autodesk.Revit.DB.SynchronizeWithCentralOptions LatestSynchronizationOptions { get; set; }

        /// <summary>
        /// Handlers are detached first, so objects disposed below cannot call back into this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            PropertyChanged -= OnPropertyChanged;
            GeometrySelection.SelectionChanged -= OnCoordinatorGeometrySelectionChanged;
            SheetSelection.SelectionChanged -= OnCoordinatorSheetSelectionChanged;
            NoodleProjectViewModel.PropertyChanged -= OnProjectViewModelPropertyChanged;
            SheetSetManager.ViewSetIdChanged -= OnSheetSetManagerViewSetIdChanged;
            MentionedUsers.UserListRefreshed -= OnMentionedUsersUpdated;

            StreamTaskScheduler.Dispose();

            // The backing fields are disposed directly; reading the properties here would create
            // new sources just to dispose them.
            cancellationTokenSource?.Dispose();
            sheetSetCancellationTokenSource?.Dispose();
            modelCommentsCancellationTokenSource?.Dispose();
            sheetSetCommentsCancellationTokenSource?.Dispose();
            updateCommentsSemaphore.Dispose();

            NoodleProjectViewModel.Dispose();
            BackendCommentMonitor.Dispose();
            CommentsManager.Dispose();
            CommentOperationsScheduler.Dispose();
        }

        /// <summary>
        /// Blank asset names become null before the awaited call, so each new draft gets no name
        /// rather than a whitespace one.
        /// </summary>
        public async Task CreateZalsavexProjectIfNotExists(bool isZalsavex2, CancellationToken cancellationToken)
        {
            var geometryAssetName = string.IsNullOrWhiteSpace(GeometryAsset.Name) ? null : GeometryAsset.Name;
            var sheetSetAssetName = string.IsNullOrWhiteSpace(SheetSetAsset.Name) ? null : SheetSetAsset.Name;

            // The projects callback and this state are passed in; it resumes on the captured
            // context, so the selection changes below run back on the calling thread.
            var projectCreated = await PublishingUtilities.CreateZalsavexProjectIfNotExists(
                GetProjects,
                this,
                transport,
                isZalsavex2,
                cancellationToken).ConfigureAwait(true);

            // Both selections are reset to new drafts only when a project was actually created; an
            // existing project leaves the current selections untouched.
            if (projectCreated)
            {
                GeometrySelection.Apply(AssetSelectionIntent.NewDraft(
                    geometryAssetName,
                    AssetSelectionChangeReason.UserNewDraft));
                SheetSelection.Apply(AssetSelectionIntent.NewDraft(
                    sheetSetAssetName,
                    AssetSelectionChangeReason.UserNewDraft));
            }
        }

        /// <summary>
        /// The order matters: the document id is reset before ChangeProject, so the metadata
        /// request that ChangeProject makes uses the cleared id.
        /// </summary>
        public void DisconnectFromZalsavex()
        {
            RemoveZalsavexMetadata();
            ResetDocumentId();
            NoodleProjectViewModel.IsShowSaveRecommendedStatus = true;
            ChangeProject(Core.Constants.DisconnectedProject);
        }

        /// <summary>
        /// Returns true only when the project was actually switched. It returns false when nothing
        /// changed, or when an error was logged and shown to the user. Setting Project raises
        /// OnPropertyChanged, which pushes the project to the view model and refreshes mentionable
        /// users.
        /// </summary>
        public bool ChangeProject(DomainProject project, bool force = false, bool requestMetadata = true)
        {
            if (project != null && !project.IsDisconnected())
            {
                logger.LogInformation(
                    "Project changed - {ProjectName} ({ProjectId}).",
                    project.ProjectName,
                    project.ProjectId);
            }
            else
            {
                logger.LogInformation("Project disconnected.");
            }

            try
            {
                // Skips the switch when the same project is set again without force, unless the
                // view model still shows the disconnected placeholder. Equals here also handles
                // null on either side.
                if (!force && Equals(project, Project) && !NoodleProjectViewModel.Project.IsDisconnected())
                {
                    return false;
                }

                // Clears comments and other session properties.
                ClearSessionState();

                // The session is cleared before the new project is set, so comments from the old
                // project are gone before monitoring starts for the new one.
                Project = project;

                // A null project and the disconnected placeholder both stop backend monitoring.
                if (project != null && !project.IsDisconnected())
                {
                    BackendCommentMonitor.StartMonitoring(project);
                }
                else
                {
                    BackendCommentMonitor.StopMonitoring();
                }

                // Callers can pass requestMetadata false to change the project without asking the
                // metadata manager for its data.
                if (requestMetadata)
                {
                    metadataManager.Request(Project, DocumentId);
                }

                return true;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Error changing project.");
                modalsHelper.ShowOk(UIStrings.ErrorDialogTitle, ErrorMessages.Exception_ProjectIdChange);
            }

            return false;
        }

        public override string ToString()
        {
            return base.ToString() + string.Format(", sheet asset id {0}", SheetSetAsset.Id);
        }

        /// <summary>
        /// The editor close and the graphics clear go through the main-thread dispatcher because
        /// they touch Revit UI. The repository is cleared only after the marks drawn from it are
        /// removed.
        /// </summary>
        protected override void ClearSessionState()
        {
            mainThreadDispatcher.Invoke(revitCommentEditorIntegration.ForceCloseEditor);
            // Called between closing the editor and clearing the graphics, so the scheduler begins
            // a new round before the old marks go away.
            CommentOperationsScheduler.StartNew();
            mainThreadDispatcher.Invoke(CommentGraphicsManager.Clear);

            CommentsRepository.Clear();

            base.ClearSessionState();
        }

        /// <summary>
        /// Clears the sheet selection with the DocumentReset reason and drops any current and
        /// pending stream session before the base class resets the shared metadata.
        /// </summary>
        public override void ResetMetadata()
        {
            SheetSelection.Apply(AssetSelectionIntent.Clear(AssetSelectionChangeReason.DocumentReset));

            SheetSetData.Sheets.Clear();

            ModelData.StreamSession = null;
            ModelData.PendingStreamSession = null;

            base.ResetMetadata();
        }

        /// <summary>
        /// Fills a fresh DocumentStorageData and applies it only when the serializer reports that
        /// it found data. A missing entry and a failed read both return false; a failed read is
        /// also logged.
        /// </summary>
        public bool TryReadStorage()
        {
            try
            {
                var storageData = new DocumentStorageData();
                if (documentStorageSerializer.TryRead(storageData, Document))
                {
                    logger.LogInformation("Storage data was read successfully from document {DocumentTitle}.", Document.Title);
                    SetStorageData(storageData);
                    return true;
                }

                logger.LogInformation("Storage data was not found for document {DocumentTitle}.", Document.Title);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to read storage data from document {DocumentTitle}.", Document.Title);
            }

            return false;
        }

        /// <summary>
        /// The cached flag and data are updated only after Write returns, so a failed write returns
        /// false and leaves the earlier cached state in place.
        /// </summary>
        public bool WriteZalsavexStorage()
        {
            try
            {
                var storageData = GetStorageData();
                documentStorageSerializer.Write(Document, storageData);
                HasStorageData = true;
                documentStorageData = storageData;
                logger.LogInformation("Document storage data is saved: {StorageData}", storageData.ToString());
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Error writing storage data to document.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the schema's own result; an exception is logged and reported as false, just like
        /// a removal that found nothing.
        /// </summary>
        public bool RemoveZalsavexMetadata()
        {
            var result = false;

            try
            {
                result = zalsavexMetadataSchema.Remove(Document);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Error removing Zalsavex storage data.");
                return false;
            }

            return result;
        }

        /// <summary>
        /// True when neither side has a document id, or when both have one and the two are equal.
        /// Example: an asset with id X and a document whose id is also X gives true; an asset with
        /// no id in a document that has one gives false.
        /// </summary>
        public bool IsAssetCreatedFromThisDocument(bool sheetAsset)
        {
            var asset = sheetAsset ? SheetSetAsset : GeometryAsset;
            var assetDocumentId = asset.DocumentId;
            return !assetDocumentId.HasValue && !DocumentId.HasValue ||
                   assetDocumentId.HasValue && DocumentId.HasValue && assetDocumentId.Value == DocumentId.Value;
        }

        /// <summary>
        /// Runs fire-and-forget from the selection handlers, so every exception is caught here.
        /// Cancellation ends the method silently, and any other error is only logged.
        /// </summary>
        public async Task UpdateComments(bool sheetAsset, bool assetOverride = false)
        {
            try
            {
                (sheetAsset ? SheetSetCommentsCancellationTokenSource : ModelCommentsCancellationTokenSource).CancelAndDispose();

                // The getter is read again after CancelAndDispose, so the loads below run under a
                // source that is not cancelled, while any earlier load for the same asset holds
                // the old token.
                var cts = sheetAsset ? SheetSetCommentsCancellationTokenSource : ModelCommentsCancellationTokenSource;

                // While the document is closing, or when the repository has no comments, no marks
                // are removed.
                if (!IsClosing && CommentsRepository.Any())
                {
                    // Hide comment marks from other assets.
                    mainThreadDispatcher.Invoke(() => CommentsManager.RemoveComments(sheetAsset));
                }

                var asset = sheetAsset ? SheetSetAsset : GeometryAsset;
                // Stops for an unpublished asset. It also stops for an asset from another document
                // unless assetOverride is set, for example a sheet asset whose document id differs
                // from this one.
                if (!asset.IsPublished || !assetOverride && !IsAssetCreatedFromThisDocument(sheetAsset))
                {
                    return;
                }

                // With assetOverride the sheet snapshot is not rebuilt, and comments are requested
                // for the asset as selected.
                if (sheetAsset && !assetOverride)
                {
                    await ReconstructSheetSetSnapshotAsync(cts.Token).ConfigureAwait(true);
                }

                // Uses the same token as the snapshot step, so one cancellation stops both steps
                // of the load.
                await BackendCommentMonitor.RequestAlmetiaCommentsFromBackend(asset.Id, cts.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to update comments.");
            }
        }

        /// <summary>
        /// Acquires and releases the gate at once, so it completes only after any reconstruction in
        /// progress has let go. A cancelled token makes the wait throw to the caller.
        /// </summary>
        public async Task WaitForSheetSetReconstruction(CancellationToken cancellationToken)
        {
            await updateCommentsSemaphore.WaitAsync(cancellationToken).ConfigureAwait(true);
            updateCommentsSemaphore.Release();
        }

        /// <summary>
        /// When the wait for the gate is cancelled, the method returns without rebuilding; the gate
        /// is then never held, so the finally block below is not reached.
        /// </summary>
        private async Task ReconstructSheetSetSnapshotAsync(CancellationToken cancellationToken)
        {
            try
            {
                await updateCommentsSemaphore.WaitAsync(cancellationToken).ConfigureAwait(true);
            }
            catch
            {
                return;
            }

            try
            {
                // The validation options take the current fingerprint from FingerprintHelper; a
                // new rebuilder is built on every call, so no state carries over between runs.
                var options = new FingerprintValidationOptions(
                    false,
                    FingerprintHelper.GetFingerprint());
                var snapshotRebuilder = new RevitSheetsSnapshotRebuilder(
                    transport,
                    options,
                    logger);

                if (!await snapshotRebuilder.Reconstruct(this, cancellationToken).ConfigureAwait(true))
                {
                    return;
                }
            }
            finally
            {
                // Released in finally, so an exception or a cancelled rebuild still frees the gate
                // for the next caller and for WaitForSheetSetReconstruction.
                updateCommentsSemaphore.Release();
            }
        }

        /// <summary>
        /// A comment whose ParentObjectId matches the geometry asset id uses the model scope; every
        /// other parent, including an unknown one, uses the sheet-set scope.
        /// </summary>
        public CancellationTokenSource GetCommentsCancellationTokenSource(DomainComment comment)
        {
            return comment.ParentObjectId == GeometryAsset.Id
                ? ModelCommentsCancellationTokenSource
                : SheetSetCommentsCancellationTokenSource;
        }

        public void NotifySaveDocumentStorageData()
        {
            // Wait for the event to occur so when exporting the document the external event doesn't interfere.
            saveDocumentStorageDataEvent.Raise();

            // Update save state so if the document is saved again we don't show a warning anymore.
            NoodleProjectViewModel.IsShowSaveRecommendedStatus = true;
        }

        /// <summary>
        /// Joins the document's default asset name and the active sheet set name with " - ". For
        /// example, default name "Tower" and sheet set "Issue" give "Tower - Issue".
        /// </summary>
        public string GetDefaultSheetSetAssetName()
        {
            return Document.GetDefaultAssetName() + " - " + SheetSetManager.GetActiveSheetSetName();
        }

        /// <summary>
        /// Started on project changes and organization changes; the result comes back through
        /// UserListRefreshed, which calls UpdateCommentEditorMentions.
        /// </summary>
        public void RequestMentionableUsersRefresh()
        {
            MentionedUsers.RefreshUsersList(
                OrganizationId,
                Project);
        }

        public void UpdateCommentEditorMentions()
        {
            // The user list is copied once, so the comment editor and the project view model
            // receive the same snapshot.
            var mentions = MentionedUsers.Users.ToList();

            if (commentEditorViewModel != null)
            {
                commentEditorViewModel.Mentions = mentions;
            }

            if (NoodleProjectViewModel != null)
            {
                NoodleProjectViewModel.Mentions = mentions;
            }
        }

        /// <summary>
        /// Rebuilds the 3D view list and keeps the current choice if it still exists; otherwise it
        /// falls back to "Zalsavex 3D View", or clears the choice.
        /// </summary>
        public void Update3dViews()
        {
            logger.LogDebug("Update 3D views list.");

            // When nothing is selected yet, as during construction, an existing publishing view is
            // treated as the current choice so it can be matched in the list below.
            var currentActive3dView = Active3dView;
            if (PublishViewManager.PublishingView != null && currentActive3dView == null)
            {
                currentActive3dView = new RevitViewOrSheetSetItem
                {
                    Label = PublishViewManager.PublishingView.Name,
                    Value = PublishViewManager.PublishingView.Id.ToString()
                };
            }

            var views = PublishViewManager.Get3dViews();
            var items = new List<RevitViewOrSheetSetItem>();

            // This name check ignores case. The entry added here holds the invalid element id
            // string as its value, not the id of a real view.
            if (!views.Any(v => string.Equals(
                    v.Name,
                    "Zalsavex 3D View",
                    StringComparison.OrdinalIgnoreCase)))
            {
                // Publishing view is not defined, add the default 3D view as option in the drop down.
                items.Add(new RevitViewOrSheetSetItem
                {
                    Label = "Zalsavex 3D View",
                    // Invalid element ID corresponds to the default 3D view.
                    Value = ElementId.InvalidElementId.ToString()
                });
            }

            var activeViewIsFound = false;
            foreach (var view in views)
            {
                // Each item's Value is the element id as a string; this string is what
                // Active3dView and SetActiveView3dByElementId compare against.
                var label = view.Id.ToString();

                if (currentActive3dView != null &&
                    currentActive3dView.Value != null &&
                    currentActive3dView.Value.Equals(label, StringComparison.OrdinalIgnoreCase))
                {
                    activeViewIsFound = true;
                }

                items.Add(new RevitViewOrSheetSetItem
                {
                    Label = view.Name,
                    Value = label
                });
            }

            logger.LogDebug("3D views count {Total3dViews}.", items.Count);

            // A new list has to be assigned. Otherwise, the UI won't be updated with the new list values.
            Views3d = items;

            if (!activeViewIsFound)
            {
                // If active 3D view is not contained anymore in the list, reset the selection.
                logger.LogDebug("Active 3D view does not exist.");
                // This lookup compares the label with the default string comparison, so only an
                // entry spelled exactly "Zalsavex 3D View" is chosen as the fallback.
                var view = Views3d?.FirstOrDefault(i =>
                    string.Equals(i.Label, "Zalsavex 3D View"));

                if (view != null)
                {
                    // Default 3D view (Zalsavex 3D view) is selected by default if it is present in the list.
                    Active3dView = view;
                    // When the value parses and maps to a View3D, that view becomes the publishing
                    // view. A value that parses but is not such a view leaves the publishing view
                    // unchanged. A value that fails to parse clears it.
                    if (long.TryParse(view.Value, out var value))
                    {
                        var viewId = value.ToElementId();
                        if (viewId != ElementId.InvalidElementId && Document.GetElement(viewId) is View3D viewElement)
                        {
                            PublishViewManager.PublishingView = viewElement;
                        }
                    }
                    else
                    {
                        PublishViewManager.PublishingView = null;
                        return;
                    }
                }
                else
                {
                    Active3dView = null;
                    PublishViewManager.PublishingView = null;
                    return;
                }
            }
            else
            {
                // The previous instance is kept rather than the new list item, so the selection's
                // label stays as it was before the refresh.
                Active3dView = currentActive3dView;
            }
        }

        /// <summary>
        /// The Value match is exact and case-sensitive; an unknown id sets Active3dView to null.
        /// The publishing view changes only when the id parses and resolves to a View3D, and is
        /// otherwise left as it was.
        /// </summary>
        public void SetActiveView3dByElementId(string id)
        {
            logger.LogDebug("Update active 3D view to {View3DId}", id);

            Active3dView = Views3d?.FirstOrDefault(i => i.Value == id);
            if (long.TryParse(id, out var viewId) &&
                viewId.ToElementId() is var viewElementId &&
                viewElementId != ElementId.InvalidElementId &&
                Document.GetElement(viewElementId) is View3D viewElement)
            {
                PublishViewManager.PublishingView = viewElement;
            }
        }

        public void UpdateSheetSets()
        {
            logger.LogDebug("Update sheet sets list.");

            var viewSheetSets = SheetSetManager.GetSheetSets();
            // The session entry is always first, and every real sheet set follows it with its
            // element id string as Value.
            var viewSheetSetItems = new List<RevitViewOrSheetSetItem>
            {
                new RevitViewOrSheetSetItem
                {
                    Label = UIStrings.SessionSheetSetName,
                    // Invalid element ID corresponds to the session sheet set.
                    Value = ElementId.InvalidElementId.ToString()
                }
            };

            var currentActiveSheetSet = ActiveSheetSet;
            var activeSheetSetIsFound = false;
            foreach (var sheetSet in viewSheetSets)
            {
                var label = sheetSet.Id.ToString();

                // Only real sheet sets are checked here, so a current selection of the session
                // entry counts as not found. UpdateActiveSheetSet then rebuilds it from the
                // manager below.
                if (currentActiveSheetSet != null &&
                    currentActiveSheetSet.Value != null &&
                    currentActiveSheetSet.Value.Equals(label, StringComparison.OrdinalIgnoreCase))
                {
                    activeSheetSetIsFound = true;
                }

                viewSheetSetItems.Add(new RevitViewOrSheetSetItem
                {
                    Label = sheetSet.Name,
                    Value = label
                });
            }

            logger.LogDebug("Sheet sets count {TotalSheetSets}.", viewSheetSetItems.Count);

            // A new list has to be assigned. Otherwise, the UI won't be updated with the new list values.
            SheetSets = viewSheetSetItems;

            if (!activeSheetSetIsFound)
            {
                // If active sheet set is not contained anymore in the list, reset the selection.
                logger.LogDebug("Active sheet sets do not exist.");
                // Cleared first and then derived again from SheetSetManager's active set, which
                // yields the session entry when the manager has none.
                ActiveSheetSet = null;
                UpdateActiveSheetSet();
            }
        }

        /// <summary>
        /// Sets the manager's view set id rather than ActiveSheetSet; ActiveSheetSet follows
        /// through OnSheetSetManagerViewSetIdChanged whenever the manager raises ViewSetIdChanged.
        /// </summary>
        public void SetActiveSheetSetByElementId(string id)
        {
            logger.LogDebug("Update active sheet set to {ViewSheetSetId}", id);

            // A blank id, -1, and an id that does not resolve to a ViewSheetSet all select the
            // session set (null). An id that is not a number is only logged and leaves the current
            // set unchanged.
            if (string.IsNullOrWhiteSpace(id))
            {
                SheetSetManager.ViewSetId = null;
            }
            else if (long.TryParse(id, out var viewSheetSetId))
            {
                if (viewSheetSetId == -1)
                {
                    SheetSetManager.ViewSetId = null;
                    return;
                }

                var viewSetId = viewSheetSetId.ToElementId();
                if (Document.GetElement(viewSetId) is ViewSheetSet viewSheetSet)
                {
                    SheetSetManager.ViewSetId = viewSheetSet.Id;
                }
                else
                {
                    SheetSetManager.ViewSetId = null;
                }
            }
            else
            {
                logger.LogError("Invalid SheetSet ID: {ViewSheetSetId}", id);
            }
        }

        protected override string GetDefaultGeometryAssetName()
        {
            return Document.GetDefaultAssetName();
        }

        /// <summary>
        /// Clears the sheets held for the previous project before the view model receives the new
        /// one.
        /// </summary>
        private void ApplyProject(DomainProject project)
        {
            SheetSetData.Sheets.Clear();
            NoodleProjectViewModel.Project = project;
        }

        /// <summary>
        /// Forwards each property change of this state to the matching view model property; names
        /// not listed here are ignored.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Project):
                case nameof(ProjectId):
                    ApplyProject(Project);
                    RequestMentionableUsersRefresh();
                    break;
                // A rename reaches the view model only when it already holds a project.
                case nameof(ProjectName) when NoodleProjectViewModel.Project != null:
                    NoodleProjectViewModel.ProjectName = ProjectName;
                    break;
                case nameof(StreamEnabled):
                    NoodleProjectViewModel.Streaming = StreamEnabled;
                    break;
                case nameof(PublishEnabled):
                    NoodleProjectViewModel.Publishing = PublishEnabled;
                    break;
                // The guarded case comes first: true shows the connection-lost notice, and any
                // other value falls through to the next case, which clears it.
                case nameof(IsConnectionLostDuringStreaming) when IsConnectionLostDuringStreaming:
                    NoodleProjectViewModel.ShowConnectionLostDuringStreaming();
                    break;
                case nameof(IsConnectionLostDuringStreaming):
                    NoodleProjectViewModel.ClearConnectionLostDuringStreaming();
                    break;
                case nameof(DocumentId):
                    NoodleProjectViewModel.DocumentId = DocumentId;
                    break;
                // The view model always receives a sequence: a null list is replaced by an empty
                // one.
                case nameof(Views3d):
                    NoodleProjectViewModel.Views3d = Views3d ?? Enumerable.Empty<RevitViewOrSheetSetItem>();
                    break;
                case nameof(SheetSets):
                    NoodleProjectViewModel.SheetSets = SheetSets ?? Enumerable.Empty<RevitViewOrSheetSetItem>();
                    break;
                case nameof(Active3dView):
                    NoodleProjectViewModel.Active3dView = Active3dView?.Value;
                    break;
                // Only the selected item's value and label are passed on; a null selection leaves
                // the name empty.
                case nameof(ActiveSheetSet):
                    NoodleProjectViewModel.ActiveSheetSet = ActiveSheetSet?.Value;
                    NoodleProjectViewModel.ActiveSheetSetName = ActiveSheetSet?.Label ?? string.Empty;
                    break;
            }
        }

        private void OnSheetSetManagerViewSetIdChanged(object sender, EventArgs e)
        {
            UpdateActiveSheetSet();
        }

        /// <summary>
        /// The returned task is discarded on purpose; UpdateComments catches its own exceptions, so
        /// nothing goes unobserved.
        /// </summary>
        private void OnCoordinatorGeometrySelectionChanged(object sender, AssetSelectionSnapshot e)
        {
            _ = UpdateComments(false);
        }

        private void OnCoordinatorSheetSelectionChanged(object sender, AssetSelectionSnapshot e)
        {
            _ = UpdateComments(true);
        }

        /// <summary>
        /// Only an organization change matters here, because mentionable users are looked up per
        /// organization and project.
        /// </summary>
        private void OnProjectViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NoodleProjectViewModel.OrganizationId))
            {
                RequestMentionableUsersRefresh();
            }
        }

        private void OnMentionedUsersUpdated(object sender, EventArgs e)
        {
            UpdateCommentEditorMentions();
        }

        /// <summary>
        /// Any exception while reading the publishing view or the list is logged, and Active3dView
        /// keeps its previous value.
        /// </summary>
        private void UpdateActive3dView()
        {
            try
            {
                // PublishingView takes priority; without it, the "Zalsavex 3D View" entry is chosen
                // if the list has one.
                Active3dView = PublishViewManager.PublishingView != null
                    ? new RevitViewOrSheetSetItem
                    {
                        Label = PublishViewManager.PublishingView.Name,
                        Value = PublishViewManager.PublishingView.Id.ToString()
                    }
                    : Views3d?.FirstOrDefault(i =>
                        string.Equals(
                            i.Label,
                            "Zalsavex 3D View",
                            StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to update active 3d view.");
            }
        }

        private void UpdateActiveSheetSet()
        {
            try
            {
                // When the manager has no active set, the item falls back to the session entry, so
                // ActiveSheetSet is never null after a call that succeeds; any exception is logged
                // and leaves it unchanged.
                var sheetSet = SheetSetManager.GetActiveViewSheetSet();
                ActiveSheetSet = new RevitViewOrSheetSetItem
                {
                    Label = sheetSet?.Name ?? UIStrings.SessionSheetSetName,
                    // Session sheet set is selected by default.
                    Value = sheetSet?.Id.ToString() ?? ElementId.InvalidElementId.ToString()
                };
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to update active sheet set.");
            }
        }

        /// <summary>
        /// Passed as a delegate to the project-creation helper, so the view model's project list is
        /// read only when the helper needs it.
        /// </summary>
        private IEnumerable<DomainProject> GetProjects()
        {
            return NoodleProjectViewModel.Projects;
        }
    }
}
