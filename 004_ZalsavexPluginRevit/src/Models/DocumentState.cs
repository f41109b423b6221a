/*
 * Holds the plugin's state for one open Revit document and mirrors it into a project view model.
 * The constructor builds the comment pieces around one shared comments repository, subscribes to
 * selection, view-model, sheet-set and user-list events, reads stored plugin data from the
 * document, and fills the 3D view and sheet set lists. Property changes raised through SetProperty
 * reach OnPropertyChanged, which copies them into NoodleProjectViewModel. A change of geometry or
 * sheet selection runs UpdateComments. That call cancels the earlier load for that asset kind,
 * clears the drawn comments, may rebuild the sheet snapshot under a semaphore, and then asks the
 * backend for comments. Four token sources are created again on demand once cancelled, so model
 * comments, sheet comments and general work can each be cancelled without touching the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Sheets;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Metadata;
using Zalsavex.Plugin.Revit.Resources;
using Zalsavex.Plugin.Revit.Schemas;
using Zalsavex.Plugin.Revit.Snapshot;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Zalsavex.Plugin.Revit.Transactions;
using Zalsavex.Plugin.Revit.UI;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.UI.Models;
using Zalsavex.Plugin.UI.Utilities;
using RevitApp = global::Autodesk.Revit.ApplicationServices.Application;

namespace Zalsavex.Plugin.Revit.Models
{
    /// <summary>
    /// Disposing unsubscribes every handler the constructor attached and disposes the owned comment
    /// components, the token sources and the injected StreamTaskScheduler.
    /// </summary>
    internal class DocumentState : StreamingState, IDisposable
    {
        /// <summary>
        /// A single-slot gate held while the sheet set snapshot is rebuilt.
        /// WaitForSheetSetReconstruction uses it to wait for a rebuild in progress.
        /// </summary>
        private readonly SemaphoreSlim updateCommentsSemaphore = new SemaphoreSlim(1, 1);
        private readonly ZalsavexMetadataSchema zalsavexMetadataSchema;
        private readonly DocumentStorageSerializer documentStorageSerializer;
        private readonly IMainThreadDispatcher mainThreadDispatcher;
        private readonly MetadataManager metadataManager;
        private readonly ModalsHelper modalsHelper;
        private readonly ITransport transport;
        private readonly IRevitCommentEditorIntegration revitCommentEditorIntegration;
        private readonly CommentEditorViewModel commentEditorViewModel;
        private readonly SaveDocumentStorageExternalEvent saveDocumentStorageDataEvent;
        /// <summary>
        /// These four fields are read directly only by Dispose. All other code goes through the
        /// matching properties, which replace a cancelled source.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private CancellationTokenSource sheetSetCancellationTokenSource;
        private CancellationTokenSource modelCommentsCancellationTokenSource;
        private CancellationTokenSource sheetSetCommentsCancellationTokenSource;

        /// <summary>
        /// Backing fields for the list and selection properties below. Their setters go through
        /// SetProperty, so OnPropertyChanged can forward each change to the view model.
        /// </summary>
        private IEnumerable<RevitViewOrSheetSetItem> views3d;
        private IEnumerable<RevitViewOrSheetSetItem> sheetSets;
        private RevitViewOrSheetSetItem active3dView;
        private RevitViewOrSheetSetItem activeSheetSet;

        public IStreamProgressReporter ProgressReporter { get; }
        public AssetSelectionCoordinator SheetSelection { get; }
        public NoodleProjectViewModel NoodleProjectViewModel { get; }
        /// <summary>
        /// The sheet asset is whatever the sheet selection coordinator holds right now, not a copy
        /// stored on this object.
        /// </summary>
        public AssetSelectionSnapshot SheetSetAsset => SheetSelection.Snapshot;

        /// <summary>
        /// True if either the sheet or the geometry asset has a non-empty id. For example, a
        /// published geometry asset with an empty sheet asset still counts.
        /// </summary>
        public bool HasPublishedAsset => SheetSetAsset.Id != Guid.Empty || GeometryAsset.Id != Guid.Empty;
        public Document Document { get; }
        public UnitSettings Units { get; }
        public SheetSetData SheetSetData { get; } = new SheetSetData();
        public ModelData ModelData { get; } = new ModelData();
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

        internal IEnumerable<RevitViewOrSheetSetItem> Views3d
        {
            get { return views3d; }
            set { SetProperty(ref views3d, value); }
        }

        internal IEnumerable<RevitViewOrSheetSetItem> SheetSets
        {
            get { return sheetSets; }
            set { SetProperty(ref sheetSets, value); }
        }

        internal RevitViewOrSheetSetItem Active3dView
        {
            get { return active3dView; }
            set { SetProperty(ref active3dView, value); }
        }

        internal RevitViewOrSheetSetItem ActiveSheetSet
        {
            get { return activeSheetSet; }
            set { SetProperty(ref activeSheetSet, value); }
        }

        internal StreamTaskScheduler StreamTaskScheduler { get; }

        /// <summary>
        /// Hands out a live source. If the cached one is missing or already has cancellation
        /// requested, it is disposed and replaced. Once a caller cancels, the next read returns a
        /// fresh, uncancelled source.
        /// </summary>
        internal CancellationTokenSource CancellationTokenSource
        {
            get
            {
                if (cancellationTokenSource == null || cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource?.Dispose();
                    cancellationTokenSource = new CancellationTokenSource();
                }

                return cancellationTokenSource;
            }
        }

        /// <summary>
        /// Same replace-on-cancel pattern as CancellationTokenSource, kept separate so sheet set
        /// work is cancelled on its own.
        /// </summary>
        internal CancellationTokenSource SheetSetCancellationTokenSource
        {
            get
            {
                if (sheetSetCancellationTokenSource == null || sheetSetCancellationTokenSource.IsCancellationRequested)
                {
                    sheetSetCancellationTokenSource?.Dispose();
                    sheetSetCancellationTokenSource = new CancellationTokenSource();
                }

                return sheetSetCancellationTokenSource;
            }
        }

        /// <summary>
        /// Token source for loading geometry (model) comments. UpdateComments with sheetAsset false
        /// cancels and replaces it. GetCommentsCancellationTokenSource returns it for comments on
        /// the geometry asset.
        /// </summary>
        internal CancellationTokenSource ModelCommentsCancellationTokenSource
        {
            get
            {
                if (modelCommentsCancellationTokenSource == null || modelCommentsCancellationTokenSource.IsCancellationRequested)
                {
                    modelCommentsCancellationTokenSource?.Dispose();
                    modelCommentsCancellationTokenSource = new CancellationTokenSource();
                }

                return modelCommentsCancellationTokenSource;
            }
        }

        /// <summary>
        /// Token source for loading sheet set comments. It is the counterpart of
        /// ModelCommentsCancellationTokenSource and is chosen for any comment whose parent is not
        /// the geometry asset.
        /// </summary>
        internal CancellationTokenSource SheetSetCommentsCancellationTokenSource
        {
            get
            {
                if (sheetSetCommentsCancellationTokenSource == null || sheetSetCommentsCancellationTokenSource.IsCancellationRequested)
                {
                    sheetSetCommentsCancellationTokenSource?.Dispose();
                    sheetSetCommentsCancellationTokenSource = new CancellationTokenSource();
                }

                return sheetSetCommentsCancellationTokenSource;
            }
        }

        /// <summary>
        /// There is no local field. The organization id is read from and written to the project
        /// view model, so OnProjectViewModelPropertyChanged sees every change.
        /// </summary>
        public override Guid? OrganizationId
        {
            get => NoodleProjectViewModel.OrganizationId;
            set => NoodleProjectViewModel.OrganizationId = value;
        }

        public SynchronizeWithCentralOptions LatestSynchronizationOptions { get; set; }

        /// <summary>
        /// Order matters here. The repository exists before the graphics manager, scheduler,
        /// monitor and comments manager that share it. PropertyChanged is subscribed and
        /// NoodleProjectViewModel is created before storage is read and the lists are built,
        /// because OnPropertyChanged writes into that view model.
        /// </summary>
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
            Auth.IUserCredentialsProvider userCredentialsProvider,
            ILoggerFactory loggerFactory)
            : base(loggerFactory.CreateLogger<DocumentState>())
        {
            loggerFactory.ThrowIfNull(nameof(loggerFactory));

            this.zalsavexMetadataSchema = zalsavexMetadataSchema.ThrowIfNull(nameof(zalsavexMetadataSchema));
            this.documentStorageSerializer = documentStorageSerializer.ThrowIfNull(nameof(documentStorageSerializer));
            this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull(nameof(mainThreadDispatcher));
            this.metadataManager = metadataManager.ThrowIfNull(nameof(metadataManager));
            this.modalsHelper = modalsHelper.ThrowIfNull(nameof(modalsHelper));
            this.transport = transport.ThrowIfNull(nameof(transport));
            this.revitCommentEditorIntegration = revitCommentEditorIntegration.ThrowIfNull(nameof(revitCommentEditorIntegration));
            this.commentEditorViewModel = commentEditorViewModel.ThrowIfNull(nameof(commentEditorViewModel));
            Document = document.ThrowIfNull(nameof(document));
            Units = new UnitSettings(DomainUnit.Inches, DomainUnit.Feet);
            StreamTaskScheduler = streamTaskScheduler;
            ProgressReporter = progressReporter;
            // One repository instance is passed to the graphics manager, operations scheduler,
            // backend monitor and comments manager, so all of them see the same comment set.
            CommentsRepository = new RevitCommentsRepository();
            CommentGraphicsManager = new RevitCommentGraphicsManager(document, noodleViewModel, CommentsRepository, serviceProvider.GetRequiredService<RevitAddinContentLocator>());
            AsyncExternalEvent = new AsyncActionExternalEvent();
            CommentOperationsScheduler = new RevitCommentOperationsScheduler(document, CommentGraphicsManager, CommentsRepository, transport, serviceProvider, modalsHelper, documentStateManager, revitCommentEditorIntegration, loggerFactory.CreateLogger<RevitCommentOperationsScheduler>());
            BackendCommentMonitor = new RevitBackendCommentMonitor(this, CommentsRepository, CommentOperationsScheduler, transport, serviceProvider.GetRequiredService<IBackendNotificationService>(), serviceProvider.GetRequiredService<IOptionsMonitor<CorePluginOptions>>(), loggerFactory.CreateLogger<RevitBackendCommentMonitor>());
            CommentsManager = new CommentsManager(document, this, revitCommentEditorIntegration, CommentsRepository, CommentOperationsScheduler, CommentGraphicsManager, noodleViewModel, modalsHelper, userCredentialsProvider, loggerFactory.CreateLogger<CommentsManager>());
            CategoriesStateManager = new CategoriesStateManager(document, loggerFactory.CreateLogger<CategoriesStateManager>());
            ImageTypeManager = new ImageTypeManager(document, loggerFactory.CreateLogger<ImageTypeManager>());
            PublishViewManager = new PublishViewManager(document, revitTransactionsService, loggerFactory.CreateLogger<PublishViewManager>());
            SheetSetManager = new SheetSetManager(document, revitTransactionsService, loggerFactory.CreateLogger<SheetSetManager>());
            // When the sheet set manager's selected view set changes, ActiveSheetSet is rebuilt
            // from it.
            SheetSetManager.ViewSetIdChanged += OnSheetSetManagerViewSetIdChanged;

            MentionedUsers = new MentionableUsers(transport, loggerFactory.CreateLogger<MentionableUsers>());
            // Subscribed before NoodleProjectViewModel is assigned below, which is why
            // UpdateCommentEditorMentions checks that property for null.
            MentionedUsers.UserListRefreshed += OnMentionedUsersUpdated;
            // The coordinator gets GetDefaultSheetSetAssetName as a delegate, so the default name
            // reflects the sheet set active when the coordinator asks for it.
            SheetSelection = new AssetSelectionCoordinator(GetDefaultSheetSetAssetName, logger);

            PropertyChanged += OnPropertyChanged;
            NoodleProjectViewModel = ActivatorUtilities.CreateInstance<RevitNoodleProjectViewModel>(serviceProvider, noodleViewModel, ProgressReporter);
            // Both selection coordinators are bound to the view model before their
            // SelectionChanged handlers are attached.
            NoodleProjectViewModel.BindAssetSelection(GeometrySelection, SheetSelection);
            GeometrySelection.SelectionChanged += OnCoordinatorGeometrySelectionChanged;
            SheetSelection.SelectionChanged += OnCoordinatorSheetSelectionChanged;
            NoodleProjectViewModel.PropertyChanged += OnProjectViewModelPropertyChanged;

            // HasStorageData reflects only whether the read succeeded. A missing entry and a read
            // error both leave it false.
            HasStorageData = TryReadStorage();
            saveDocumentStorageDataEvent = new SaveDocumentStorageExternalEvent();
            // The lists are built before the active entries are chosen, because UpdateActive3dView
            // looks up the Zalsavex entry in Views3d. With ActiveSheetSet still null,
            // UpdateSheetSets already calls UpdateActiveSheetSet once.
            Update3dViews();
            UpdateSheetSets();
            UpdateActive3dView();
            UpdateActiveSheetSet();
        }

        /// <summary>
        /// Handlers are removed before anything is disposed, so no event can reach a half-disposed
        /// object. The token sources are disposed through their fields because the properties would
        /// create new ones.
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
        /// Names are read before the await, and blank or whitespace names become null. When the
        /// call reports a created project, both selections are reset to new drafts with the reason
        /// DraftProjectCreated, carrying the names held at the start.
        /// </summary>
        public async Task CreateZalsavexProjectIfNotExists(bool isZalsavex2, CancellationToken cancellationToken)
        {
            var geometryDraftName = string.IsNullOrWhiteSpace(GeometryAsset.Name) ? null : GeometryAsset.Name;
            var sheetDraftName = string.IsNullOrWhiteSpace(SheetSetAsset.Name) ? null : SheetSetAsset.Name;
            if (await PublishingUtilities.CreateZalsavexProjectIfNotExists(() => NoodleProjectViewModel.Projects, this, transport, isZalsavex2, cancellationToken))
            {
                GeometrySelection.Apply(AssetSelectionIntent.NewDraft(geometryDraftName, AssetSelectionChangeReason.DraftProjectCreated));
                SheetSelection.Apply(AssetSelectionIntent.NewDraft(sheetDraftName, AssetSelectionChangeReason.DraftProjectCreated));
            }
        }

        /// <summary>
        /// Removes the plugin's schema data and the document id, flags a save as recommended, and
        /// then switches to the disconnected project constant. requestMetadata stays true, so
        /// metadata is requested for the disconnected project.
        /// </summary>
        public void DisconnectFromZalsavex()
        {
            RemoveZalsavexMetadata();
            ResetDocumentId();
            NoodleProjectViewModel.IsShowSaveRecommendedStatus = true;
            ChangeProject(Constants.DisconnectedProject, force: false, requestMetadata: true);
        }

        /// <summary>
        /// Returns true only when the switch went ahead. Without force, choosing the current
        /// project while the view model's project is connected is a no-op returning false.
        /// Otherwise session state is cleared, the project is set, backend monitoring starts for a
        /// connected project or stops for a null or disconnected one, and metadata may be
        /// requested. Any exception is logged, an error dialog is shown, and the result is false.
        /// </summary>
        public bool ChangeProject(DomainProject project, bool force = false, bool requestMetadata = true)
        {
            if (project != null && !project.IsDisconnected())
            {
                logger.LogInformation("Project changed - {ProjectName} ({ProjectId}).", project.ProjectName, project.ProjectId);
            }
            else
            {
                logger.LogInformation("Project disconnected.");
            }

            try
            {
                if (!force)
                {
                    // The check looks at the view model's project, not the argument. Picking the
                    // same project again while the view model shows it as disconnected still goes
                    // through.
                    if (Equals(project, Project) && !NoodleProjectViewModel.Project.IsDisconnected())
                    {
                        return false;
                    }
                }

                // Session state is cleared before the new project is assigned, so comments and
                // graphics from the old project are gone before monitoring starts for the new one.
                ClearSessionState();

                Project = project;
                if (project != null && !project.IsDisconnected())
                {
                    BackendCommentMonitor.StartMonitoring(project);
                }
                else
                {
                    BackendCommentMonitor.StopMonitoring();
                }

                if (requestMetadata)
                {
                    // The request uses the Project and DocumentId held after the assignment above,
                    // and asks for no sheet set snapshot.
                    metadataManager.Request(Project, DocumentId, loadSheetSetSnapshot: false);
                }

                return true;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Error changing project.");
                modalsHelper.ShowOk(Plugin.Resources.UIStrings.ErrorDialogTitle, Plugin.Resources.ErrorMessages.Exception_ProjectIdChange);
            }


            return false;
        }

        public override string ToString()
        {
            return base.ToString() + $", sheet asset id {SheetSetAsset.Id}";
        }

        /// <summary>
        /// The editor is closed and graphics are cleared through mainThreadDispatcher.Invoke. The
        /// scheduler is restarted and the repository is emptied before the base class clears its
        /// own state.
        /// </summary>
        protected override void ClearSessionState()
        {
            mainThreadDispatcher.Invoke(() => revitCommentEditorIntegration.ForceCloseEditor());
            CommentOperationsScheduler.StartNew();
            mainThreadDispatcher.Invoke(() => CommentGraphicsManager.Clear());
            CommentsRepository.Clear();
            base.ClearSessionState();
        }

        /// <summary>
        /// The sheet selection is cleared with the MetadataReset reason, and the sheet list and
        /// both stream sessions are dropped before the base reset runs.
        /// </summary>
        public override void ResetMetadata()
        {
            SheetSelection.Apply(AssetSelectionIntent.Clear(AssetSelectionChangeReason.MetadataReset));
            SheetSetData.Sheets.Clear();
            ModelData.StreamSession = null;
            ModelData.PendingStreamSession = null;
            base.ResetMetadata();
        }
        /// <summary>
        /// Reads into a new DocumentStorageData and applies it only when the serializer reports
        /// success. Returns true only in that case. A missing entry is logged as information, while
        /// an exception is logged as an error and yields false.
        /// </summary>
        public bool TryReadStorage()
        {
            try
            {
                var data = new DocumentStorageData();
                if (documentStorageSerializer.TryRead(data, Document))
                {
                    logger.LogInformation("Storage data was read successfully from document {DocumentTitle}.", Document.Title);
                    SetStorageData(data);
                    return true;
                }
                else
                {
                    logger.LogInformation("Storage data was not found for document {DocumentTitle}.", Document.Title);
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to read storage data from document {DocumentTitle}.", Document.Title);
            }

            return false;
        }

        /// <summary>
        /// The snapshot from GetStorageData is written first. HasStorageData and the cached
        /// documentStorageData change only after Write returns, so a failed write leaves both
        /// unchanged and returns false.
        /// </summary>
        public bool WriteZalsavexStorage()
        {
            try
            {
                var snapshot = GetStorageData();
                documentStorageSerializer.Write(Document, snapshot);
                HasStorageData = true;
                documentStorageData = snapshot;
                logger.LogInformation("Document storage data is saved: {StorageData}", snapshot.ToString());
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Error writing storage data to document.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the schema's own result, or false if removal throws.
        /// </summary>
        public bool RemoveZalsavexMetadata()
        {
            try
            {
                return zalsavexMetadataSchema.Remove(Document);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Error removing Zalsavex storage data.");
            }

            return false;
        }

        /// <summary>
        /// An asset counts as created here only when its stored DocumentId equals this document's
        /// DocumentId.
        /// </summary>
        public bool IsAssetCreatedFromThisDocument(bool sheetAsset)
        {
            var asset = sheetAsset ? SheetSetAsset : GeometryAsset;
            return asset.DocumentId == DocumentId;
        }

        /// <summary>
        /// Flow: cancel the previous load for this asset kind, take a fresh source, remove drawn
        /// comments, then stop unless the asset is published and belongs to this document. For
        /// sheets without override, the snapshot is rebuilt before comments are requested from the
        /// backend. Example: a published sheet asset from another document with assetOverride false
        /// has its old comments removed and returns. With assetOverride true, both the document
        /// check and the rebuild are skipped. Cancellation ends quietly, and other errors are only
        /// logged.
        /// </summary>
        public async Task UpdateComments(bool sheetAsset, bool assetOverride = false)
        {
            try
            {
                (sheetAsset ? SheetSetCommentsCancellationTokenSource : ModelCommentsCancellationTokenSource).CancelAndDispose();
                // Reading the property again after the cancel makes the getter see the
                // cancellation request and create the source this run uses.
                var tokenSource = (sheetAsset ? SheetSetCommentsCancellationTokenSource : ModelCommentsCancellationTokenSource);

                // Removal runs before the publish check, so switching to an unpublished or foreign
                // asset still clears the old comments. It is skipped while the document is closing
                // or when the repository is empty.
                if (!IsClosing && CommentsRepository.Any())
                {
                    mainThreadDispatcher.Invoke(() => CommentsManager.RemoveComments(sheetAsset));
                }

                var asset = sheetAsset ? SheetSetAsset : GeometryAsset;
                if (!asset.IsPublished || (!assetOverride && !IsAssetCreatedFromThisDocument(sheetAsset)))
                {
                    return;
                }

                if (sheetAsset && !assetOverride)
                {
                    await ReconstructSheetSetSnapshotAsync(tokenSource.Token);
                }

                await BackendCommentMonitor.RequestAlmetiaCommentsFromBackend(asset.Id, tokenSource.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to update comments.");
            }
        }

        /// <summary>
        /// If waiting on the gate throws, for example on cancellation, it returns without
        /// rebuilding and without releasing, since the slot was never taken. Once the wait
        /// succeeds, the finally block always frees the slot, even when the rebuild throws or
        /// returns false.
        /// </summary>
        private async Task ReconstructSheetSetSnapshotAsync(CancellationToken cancellationToken)
        {
            try
            {
                await updateCommentsSemaphore.WaitAsync(cancellationToken);
            }
            catch
            {
                return;
            }

            try
            {
                var fingerprintValidationOptions = new FingerprintValidationOptions(false, FingerprintHelper.GetFingerprint());
                var reconstructor = new RevitSheetsSnapshotRebuilder(transport, fingerprintValidationOptions, logger);
                var rehydratedSheet = await reconstructor.Reconstruct(this, cancellationToken);
                if (!rehydratedSheet)
                {
                    return;
                }
            }
            finally
            {
                updateCommentsSemaphore.Release();
            }
        }

        /// <summary>
        /// Takes and at once gives back the gate, so it completes when no rebuild holds it. A
        /// cancelled wait throws to the caller.
        /// </summary>
        public async Task WaitForSheetSetReconstruction(CancellationToken cancellationToken)
        {
            await updateCommentsSemaphore.WaitAsync(cancellationToken);
            updateCommentsSemaphore.Release();
        }

        /// <summary>
        /// Only comments whose parent id equals the geometry asset id use the model source. Every
        /// other comment, including one with an unknown parent, uses the sheet set source.
        /// </summary>
        public CancellationTokenSource GetCommentsCancellationTokenSource(DomainComment comment)
        {
            return comment.ParentObjectId == GeometryAsset.Id ? ModelCommentsCancellationTokenSource : SheetSetCommentsCancellationTokenSource;
        }

        /// <summary>
        /// Raises the save event and shows the save-recommended status in the view model.
        /// </summary>
        public void NotifySaveDocumentStorageData()
        {
            saveDocumentStorageDataEvent.Raise();
            NoodleProjectViewModel.IsShowSaveRecommendedStatus = true;
        }

        /// <summary>
        /// Joins the document's default asset name and the active sheet set name with " - ". For
        /// example, "Tower" and "Set A" give "Tower - Set A".
        /// </summary>
        public string GetDefaultSheetSetAssetName()
        {
            return Document.GetDefaultAssetName() + " - " + SheetSetManager.GetActiveSheetSetName();
        }

        /// <summary>
        /// Uses the current OrganizationId and Project, so it is called again whenever either
        /// changes.
        /// </summary>
        public void RequestMentionableUsersRefresh()
        {
            MentionedUsers.RefreshUsersList(OrganizationId, Project);
        }

        /// <summary>
        /// Takes one list snapshot of the users and gives the same list to the comment editor and
        /// the project view model.
        /// </summary>
        public void UpdateCommentEditorMentions()
        {
            var mentionedUsers = MentionedUsers.Users.ToList();
            if (commentEditorViewModel != null)
            {
                commentEditorViewModel.Mentions = mentionedUsers;
            }

            if (NoodleProjectViewModel != null)
            {
                NoodleProjectViewModel.Mentions = mentionedUsers;
            }
        }

        /// <summary>
        /// Rebuilds the 3D view list and keeps the active selection if its element id is still
        /// present. When nothing is active but a publishing view is set, that view is treated as
        /// the previous selection so it survives the rebuild.
        /// </summary>
        public void Update3dViews()
        {
            logger.LogDebug("Update 3D views list.");

            var previousActiveView = Active3dView;
            if (PublishViewManager.PublishingView != null && previousActiveView == null)
            {
                previousActiveView = new RevitViewOrSheetSetItem
                {
                    Label = PublishViewManager.PublishingView.Name,
                    Value = PublishViewManager.PublishingView.Id.ToString()
                };
            }

            var views = PublishViewManager.Get3dViews();

            var views3d = new List<RevitViewOrSheetSetItem>();
            // A synthetic "Zalsavex 3D View" entry is added only when no real view has that name,
            // compared case-insensitively. Its value is the invalid element id string, so it never
            // matches a real view.
            if (!views.Any(v => string.Equals(v.Name, "Zalsavex 3D View", StringComparison.OrdinalIgnoreCase)))
            {
                views3d.Add(new RevitViewOrSheetSetItem
                {
                    Label = "Zalsavex 3D View",
                    Value = ElementId.InvalidElementId.ToString()
                });
            }

            var activeViewExists = false;
            foreach (var view3d in views)
            {
                var value = view3d.Id.ToString();
                // Matching is by element id string, not by label, so a renamed view stays
                // selected.
                if (previousActiveView != null && previousActiveView.Value != null && previousActiveView.Value.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    activeViewExists = true;
                }

                views3d.Add(new RevitViewOrSheetSetItem
                {
                    Label = view3d.Name,
                    Value = value
                });
            }

            logger.LogDebug("3D views count {Total3dViews}.", views3d.Count);

            Views3d = views3d;
            // When the previous selection is gone from the list, the selection falls back to the
            // Zalsavex entry. The publishing view is set only if that entry parses to a real View3D,
            // and it is cleared when the value does not parse.
            if (!activeViewExists)
            {
                logger.LogDebug("Active 3D view does not exist.");
                var defaultView = views3d.FirstOrDefault(i => string.Equals(i.Label, "Zalsavex 3D View"));
                if (defaultView != null)
                {
                    Active3dView = defaultView;
                    // For the synthetic entry, the value parses to the invalid element id, so
                    // PublishingView is left as it was. Only a real view with that exact name
                    // changes it.
                    if (long.TryParse(defaultView.Value!, out var defaultViewValue))
                    {
                        var defaultViewId = defaultViewValue.ToElementId();
                        if (defaultViewId != ElementId.InvalidElementId)
                        {
                            var revitView3d = Document.GetElement(defaultViewId) as View3D;
                            if (revitView3d != null)
                            {
                                PublishViewManager.PublishingView = revitView3d;
                            }
                        }
                    }
                    else
                    {
                        PublishViewManager.PublishingView = null;
                    }
                }
                else
                {
                    // No Zalsavex entry exists, so the selection is cleared and publishing goes back
                    // to the default 3D view.
                    Active3dView = null;
                    PublishViewManager.PublishingView = null; // Use default 3D view.
                }
            }
            else
            {
                Active3dView = previousActiveView; // Keep the active 3D view.
            }
        }

        /// <summary>
        /// Active3dView becomes the list item with exactly this value, or null if none matches. The
        /// publishing view changes only when the id parses to a valid element that is a View3D. An
        /// unparsable id, the invalid id, or a non-3D element leaves it unchanged.
        /// </summary>
        public void SetActiveView3dByElementId(string id)
        {
            logger.LogDebug("Update active 3D view to {View3DId}", id);

            Active3dView = Views3d?.FirstOrDefault(i => i.Value == id);
            if (long.TryParse(id, out var viewId))
            {
                var viewElementId = viewId.ToElementId();
                if (viewElementId != ElementId.InvalidElementId)
                {
                    var view3d = Document.GetElement(viewElementId) as View3D;
                    if (view3d != null)
                    {
                        // Update publish view directly without changing active 3D view again.
                        PublishViewManager.PublishingView = view3d;
                    }
                }
            }
        }

        /// <summary>
        /// The session entry always comes first, with the invalid element id as its value, and is
        /// never counted as a match. When the active item is the session entry or a deleted set,
        /// ActiveSheetSet is reset and rebuilt from the sheet set manager.
        /// </summary>
        public void UpdateSheetSets()
        {
            logger.LogDebug("Update sheet sets list.");

            var sheetSets = SheetSetManager.GetSheetSets();
            var sheetSetsList = new List<RevitViewOrSheetSetItem>
            {
                new RevitViewOrSheetSetItem
                {
                    Label = Plugin.Resources.UIStrings.SessionSheetSetName,
                    Value = ElementId.InvalidElementId.ToString()
                }
            };

            var activeViewSetExists = false;
            foreach (var sheetSet in sheetSets)
            {
                var value = sheetSet.Id.ToString();
                if (ActiveSheetSet != null && ActiveSheetSet.Value != null && ActiveSheetSet.Value.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    activeViewSetExists = true;
                }

                sheetSetsList.Add(new RevitViewOrSheetSetItem
                {
                    Label = sheetSet.Name,
                    Value = value
                });
            }

            logger.LogDebug("Sheet sets count {TotalSheetSets}.", sheetSetsList.Count);

            SheetSets = sheetSetsList;
            if (!activeViewSetExists)
            {
                logger.LogDebug("Active sheet sets do not exist.");
                ActiveSheetSet = null;
                UpdateActiveSheetSet();
            }
        }

        /// <summary>
        /// Only SheetSetManager.ViewSetId is changed here. ActiveSheetSet follows through
        /// OnSheetSetManagerViewSetIdChanged when the manager raises ViewSetIdChanged. Blank input,
        /// -1 (the session entry's value), or an id that is not a ViewSheetSet all clear the view
        /// set. Text that is not a number is logged and changes nothing.
        /// </summary>
        public void SetActiveSheetSetByElementId(string id)
        {
            logger.LogDebug("Update active sheet set to {ViewSheetSetId}", id);
            if (string.IsNullOrWhiteSpace(id))
            {
                SheetSetManager.ViewSetId = null;
                return;
            }

            if (long.TryParse(id, out var viewSheetSetId))
            {
                if (viewSheetSetId == -1)
                {
                    SheetSetManager.ViewSetId = null;
                    return;
                }

                var elementId = viewSheetSetId.ToElementId();
                var viewSheetSet = Document.GetElement(elementId) as ViewSheetSet;
                if (viewSheetSet != null)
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

        /// <summary>
        /// The geometry default is just the document's default asset name, without the sheet set
        /// suffix used for sheet assets.
        /// </summary>
        protected override string GetDefaultGeometryAssetName() => Document.GetDefaultAssetName();

        /// <summary>
        /// Sheet data from the previous project is dropped before the view model receives the new
        /// project.
        /// </summary>
        private void ApplyProject(DomainProject project)
        {
            SheetSetData.Sheets.Clear();
            NoodleProjectViewModel.Project = project;
        }

        /// <summary>
        /// Copies each relevant property change into the project view model. A null list is sent as
        /// an empty sequence, and a null active sheet set is sent as a null value with an empty
        /// name. The project name is copied only when the view model already has a project.
        /// </summary>
        private void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Project):
                case nameof(ProjectId):
                    ApplyProject(Project);
                    RequestMentionableUsersRefresh();
                    break;
                case nameof(ProjectName):
                    if (NoodleProjectViewModel.Project != null)
                    {
                        NoodleProjectViewModel.ProjectName = ProjectName;
                    }
                    break;
                case nameof(StreamEnabled):
                    NoodleProjectViewModel.Streaming = StreamEnabled;
                    break;
                case nameof(PublishEnabled):
                    NoodleProjectViewModel.Publishing = PublishEnabled;
                    break;
                case nameof(IsConnectionLostDuringStreaming):
                    if (IsConnectionLostDuringStreaming)
                    {
                        NoodleProjectViewModel.ShowConnectionLostDuringStreaming();
                    }
                    else
                    {
                        NoodleProjectViewModel.ClearConnectionLostDuringStreaming();
                    }
                    break;
                case nameof(DocumentId):
                    NoodleProjectViewModel.DocumentId = DocumentId;
                    break;
                case nameof(Views3d):
                    NoodleProjectViewModel.Views3d = Views3d ?? Enumerable.Empty<RevitViewOrSheetSetItem>();
                    break;
                case nameof(SheetSets):
                    NoodleProjectViewModel.SheetSets = SheetSets ?? Enumerable.Empty<RevitViewOrSheetSetItem>();
                    break;
                case nameof(Active3dView):
                    NoodleProjectViewModel.Active3dView = Active3dView?.Value;
                    break;
                case nameof(ActiveSheetSet):
                    NoodleProjectViewModel.ActiveSheetSet = ActiveSheetSet?.Value;
                    NoodleProjectViewModel.ActiveSheetSetName = ActiveSheetSet?.Label ?? string.Empty;
                    break;
            }
        }

        private void OnSheetSetManagerViewSetIdChanged(object? sender, EventArgs e)
        {
            UpdateActiveSheetSet();
        }

        /// <summary>
        /// The task is discarded on purpose. UpdateComments catches every exception itself, so the
        /// task never faults unobserved.
        /// </summary>
        private void OnCoordinatorGeometrySelectionChanged(object? sender, AssetSelectionSnapshot e) =>
            _ = UpdateComments(sheetAsset: false);

        private void OnCoordinatorSheetSelectionChanged(object? sender, AssetSelectionSnapshot e) =>
            _ = UpdateComments(sheetAsset: true);

        /// <summary>
        /// Because OrganizationId is stored in the view model, this handler is where organization
        /// changes trigger a refresh of mentionable users.
        /// </summary>
        private void OnProjectViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NoodleProjectViewModel.OrganizationId))
            {
                RequestMentionableUsersRefresh();
            }
        }

        private void OnMentionedUsersUpdated(object? sender, EventArgs e)
        {
            UpdateCommentEditorMentions();
        }

        /// <summary>
        /// Called from the constructor after Update3dViews, so Views3d is normally filled by then.
        /// If this throws, the error is logged and Active3dView keeps its previous value.
        /// </summary>
        private void UpdateActive3dView()
        {
            try
            {
                // Prefers the stored publishing view and otherwise selects the Zalsavex entry. The
                // entry is null if that is absent too, for example when the views list has not
                // been built.
                Active3dView = PublishViewManager.PublishingView != null ?
                    new RevitViewOrSheetSetItem
                    {
                        Label = PublishViewManager.PublishingView.Name,
                        Value = PublishViewManager.PublishingView.Id.ToString()
                    } :
                    Views3d?.FirstOrDefault(i => string.Equals(i.Label, "Zalsavex 3D View", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to update active 3d view.");
            }
        }

        /// <summary>
        /// With no active view set, the item uses the session sheet set name and "-1", which
        /// matches the value of the session entry in SheetSets, since the invalid element id prints
        /// as -1. A new item is built on each call, and errors are logged without changing
        /// ActiveSheetSet.
        /// </summary>
        private void UpdateActiveSheetSet()
        {
            try
            {
                var activeViewSheetSet = SheetSetManager.GetActiveViewSheetSet();
                ActiveSheetSet = new RevitViewOrSheetSetItem
                {
                    Label = activeViewSheetSet?.Name ?? Plugin.Resources.UIStrings.SessionSheetSetName,
                    Value = activeViewSheetSet?.Id.ToString() ?? "-1"
                };
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to update active sheet set.");
            }
        }
    }
}
