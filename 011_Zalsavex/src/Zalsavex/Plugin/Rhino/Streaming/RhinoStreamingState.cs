using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Services.ProjectAssets;
using Zalsavex.Plugin.Core.Snapshot;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Rhino;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Managers;
using Zalsavex.Plugin.Rhino.Metadata;
using Zalsavex.Plugin.Rhino.UI;
using Zalsavex.Plugin.UI.ViewModels;
using Rhino;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Zalsavex.Plugin.Rhino.Streaming
{
    /// <summary>
    /// Per-document plug-in state. Dispose detaches the event handlers attached in the constructor,
    /// so an instance that is not disposed keeps receiving selection, property and user-list
    /// events.
    /// </summary>
    internal class RhinoStreamingState : StreamingState, IDisposable
    {
        public bool CollectEvents { get; set; } = true;

        public bool ImportInProgress { get; set; }

        public RhinoCommentsRepository CommentsRepository { get; set; }

        public MentionableUsers MentionedUsers { get; }

        public IStreamProgressReporter StreamProgressReporter { get; }

        /// <summary>
        /// The metadata snapshot for this document. This is a structured representation
        /// connects RhinoObject instances to their corresponding Zalsavex Assets and their metadata, and
        /// it can be compared to determine which objects have changed in a document.
        /// </summary>
        public Snapshot DocumentSnapshot { get; set; } = new Snapshot();

        /// <summary>
        /// True when a Rhino unit change was observed but the resolved comment target
        /// meshes have not yet been rebuilt against the new unit.
        /// </summary>
        public bool PendingUnscaledUnitChange { get; set; }

        /// <summary>
        /// The project view model for the Rhino plugin.
        /// </summary>
        public NoodleProjectViewModel ProjectViewModel { get; }

        /// <summary>
        /// Gets or sets the organization identifier for the current project.
        /// </summary>
        public override Guid? OrganizationId
        {
            get => ProjectViewModel.OrganizationId;
            set => ProjectViewModel.OrganizationId = value;
        }

        /// <summary>
        /// Created lazily by CommentsCancellationTokenSource; a cancelled source is disposed and
        /// replaced the next time that property is read.
        /// </summary>
        private CancellationTokenSource commentsCancellationTokenSource;
        private readonly CommentManager commentManager;
        private readonly RhinoCommentOperationsScheduler commentOperationsScheduler;
        private readonly RhinoBackendCommentMonitor backendCommentMonitor;
        private readonly CommentEditorViewModel commentEditorViewModel;
        private readonly MetadataManager metadataManager;

        internal RhinoBackendCommentMonitor BackendCommentMonitor => backendCommentMonitor;

        /// <summary>
        /// A <see cref="CancellationTokenSource"/> that can be used to cancel
        /// any active code that reconnects comments to the comment targets
        /// written to the Rhino document.
        /// </summary>
        internal CancellationTokenSource CommentsCancellationTokenSource
        {
            // Each read after a Cancel returns a fresh, uncancelled source. Code that cancels and
            // then reads the token gets the new one, not the source it just cancelled.
            get
            {
                if (commentsCancellationTokenSource is not null && !commentsCancellationTokenSource.IsCancellationRequested)
                {
                    return commentsCancellationTokenSource;
                }
                commentsCancellationTokenSource?.Dispose();
                commentsCancellationTokenSource = new CancellationTokenSource();
                return commentsCancellationTokenSource;
            }
        }

        /// <summary>
        /// Constructor for <see cref="RhinoStreamingState"/>.
        /// </summary>
        /// <param name="commentManager"></param>
        /// <param name="commentOperationsScheduler"></param>
        /// <param name="commentsRepository"></param>
        /// <param name="commentEditorViewModel"></param>
        /// <param name="metadataManager"></param>
        /// <param name="streamProgressReporter"></param>
        /// <param name="serviceProvider"></param>
        /// <param name="logger"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public RhinoStreamingState(
            CommentManager commentManager,
            RhinoCommentOperationsScheduler commentOperationsScheduler,
            RhinoCommentsRepository commentsRepository,
            CommentEditorViewModel commentEditorViewModel,
            MetadataManager metadataManager,
            IStreamProgressReporter streamProgressReporter,
            IServiceProvider serviceProvider,
            ILogger<RhinoStreamingState> logger)
            : base(logger)
        {
            // All injected dependencies are required; a null argument throws ArgumentNullException
            // here, before any event is subscribed.
            this.commentManager = commentManager.ThrowIfNull(nameof(commentManager));
            this.commentOperationsScheduler = commentOperationsScheduler.ThrowIfNull(nameof(commentOperationsScheduler));
            this.commentEditorViewModel = commentEditorViewModel.ThrowIfNull(nameof(commentEditorViewModel));
            this.metadataManager = metadataManager.ThrowIfNull(nameof(metadataManager));
            StreamProgressReporter = streamProgressReporter.ThrowIfNull(nameof(streamProgressReporter));
            CommentsRepository = commentsRepository.ThrowIfNull(nameof(commentsRepository));

            // These are created through the service provider rather than injected, so this
            // instance owns them and disposes ProjectViewModel and MentionedUsers in Dispose.
            MentionedUsers = ActivatorUtilities.CreateInstance<MentionableUsers>(serviceProvider);
            ProjectViewModel = ActivatorUtilities.CreateInstance<RhinoNoodleProjectViewModel>(serviceProvider, StreamProgressReporter);
            // The monitor receives this instance as a constructor argument, so it is wired to this
            // document's state.
            backendCommentMonitor = ActivatorUtilities.CreateInstance<RhinoBackendCommentMonitor>(serviceProvider, this);

            // Bind the selection before subscribing, so the handler below only runs for selection
            // changes made after the view model is bound.
            ProjectViewModel.BindAssetSelection(GeometrySelection);
            GeometrySelection.SelectionChanged += OnCoordinatorGeometrySelectionChanged;

            PropertyChanged += OnPropertyChanged;
            ProjectViewModel.PropertyChanged += OnProjectViewModelPropertyChanged;
            MentionedUsers.UserListRefreshed += OnMentionedUsersUpdated;
        }

        /// <summary>
        /// Dispose the <see cref="RhinoStreamingState"/> object.
        /// Allows for cleanup.
        /// </summary>
        public void Dispose()
        {
            // Change events.
            PropertyChanged -= OnPropertyChanged;
            GeometrySelection.SelectionChanged -= OnCoordinatorGeometrySelectionChanged;
            ProjectViewModel.PropertyChanged -= OnProjectViewModelPropertyChanged;

            // User list management.
            MentionedUsers.UserListRefreshed -= OnMentionedUsersUpdated;

            // Release resources.
            backendCommentMonitor.Dispose();
            ProjectViewModel.Dispose();
            // The null check covers an instance whose token source property was never read.
            commentsCancellationTokenSource?.Dispose();
            MentionedUsers.Dispose();
        }

        /// <inheritdoc/>
        public override string ToString() => base.ToString() + $", document snapshot contains {DocumentSnapshot.Assets.Count} assets";

        /// <inheritdoc/>
        public override void ResetMetadata()
        {
            // The snapshot is replaced rather than cleared, so code still holding the old snapshot
            // keeps its contents. The unit-change flag is dropped because there are no longer any
            // resolved targets to rebuild.
            base.ResetMetadata();
            DocumentSnapshot = new();
            PendingUnscaledUnitChange = false;
        }

        #region Project Management
        /// <summary>
        /// Change the current active project to <paramref name="project"/>.
        /// </summary>
        /// <param name="project"></param>
        /// <param name="requestMetadata"></param>
        /// <returns></returns>
        public bool ChangeProject(DomainProject project, bool requestMetadata = true)
        {
            // A null project and a disconnected project are both logged as a disconnect.
            if (project is not null && !project.IsDisconnected())
            {
                logger.LogInformation("Project changed - {ProjectName} ({ProjectId}).", project.ProjectName, project.ProjectId);
            }
            else
            {
                logger.LogInformation("Project disconnected.");
            }

            // Any exception is logged and reported as a false return instead of being thrown to
            // the caller.
            try
            {
                // When changing projects, we should get some default state ready for a new project.
                ClearSessionState();

                // Setting Project raises PropertyChanged, and OnPropertyChanged then pushes the
                // project to the view model and refreshes the mentionable users.
                Project = project;

                // Monitoring needs a nonzero ProjectId; a project with id 0 stops monitoring just
                // like a null project does.
                if (project is not null && project.ProjectId != 0)
                {
                    backendCommentMonitor.StartMonitoring(project);
                }
                else
                {
                    backendCommentMonitor.StopMonitoring();
                }

                // Metadata is requested only when the document has an id and the project is
                // connected.
                if (requestMetadata && DocumentId is not null && project is not null && !project.IsDisconnected())
                {
                    // Start a new request to get asset metadata
                    metadataManager.Request(Project, DocumentId.Value);
                }

                return true;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error changing project.");
            }

            return false;
        }

        /// <summary>
        /// This method will set all active project settings to their default/unconnected values.
        /// </summary>
        public void DisconnectDocument()
        {
            // Update the state to make the project disconnected.
            ResetDocumentId();

            // Set before ChangeProject so the save-recommended status is already showing when the
            // disconnected project reaches the view model.
            ProjectViewModel.IsShowSaveRecommendedStatus = true;

            // A null project makes ChangeProject skip the metadata request even though
            // requestMetadata is true.
            ChangeProject(project: null, requestMetadata: true);
        }
        #endregion

        #region Streaming Helpers
        /// <summary>
        /// Returns whether the <see cref="Asset"/> that we just imported/received from the DBv2 DSS
        /// was created in this RhinoDoc (vs another RhinoDoc with the same Project but a different
        /// <see cref="DocumentId"/>).
        /// </summary>
        /// <returns></returns>
        public bool IsAssetCreatedFromThisDocument()
        {
            // One side has a document id and the other does not, so the asset cannot have come
            // from this document.
            if ((GeometryAsset.DocumentId is null && DocumentId is not null)
                || (GeometryAsset.DocumentId is not null && DocumentId is null))
            {
                // Note: This should never happen based on our validation at
                // the start of the receive workflow.
                return false;
            }
            else if (GeometryAsset.DocumentId is null)
            {
                // Note: We don't have a DocumentId on Document OR Asset.
                // This shouldn't happen either, because in that case, we should
                // treat UpdateCommentTargets as true.
                return true;
            }

            // Both ids are present here, so the asset belongs to this document only when they are
            // equal.
            return GeometryAsset.DocumentId == DocumentId;
        }

        /// <summary>
        /// Rebuilds resolved comment target meshes after the Rhino document units changed,
        /// then clears the pending flag.
        /// </summary>
        /// <param name="rhinoDoc">The Rhino document whose active units were changed.</param>
        public void UpdateCommentTargetsForUnitChange(RhinoDoc rhinoDoc)
        {
            // Without a pending unit change this does nothing, so calling it repeatedly rebuilds
            // the targets at most once per change.
            if (!PendingUnscaledUnitChange)
            {
                return;
            }

            commentManager.UpdateTargetsFromDocument(rhinoDoc);
            PendingUnscaledUnitChange = false;
        }

        /// <summary>
        /// Update the comments displayed in the Rhino document to correspond with the current selection state.
        /// </summary>
        /// <param name="assetOverride">Whether we should update comments on the new Asset based on its settings.</param>
        /// <returns></returns>
        public async Task UpdateComments(bool assetOverride = false)
        {
            // The try/finally ensures the backend monitor is resumed even if any of the clearing
            // steps throws.
            try
            {
                // Paused so backend comment updates cannot be applied while local comment state is
                // being torn down.
                backendCommentMonitor.IsPaused = true;

                // Stop any existing requests that may be ongoing to repopulate comments.
                CommentsCancellationTokenSource.Cancel();

                // This flushes all the queued operations in the scheduler
                // Any ongoing work _should_ be cancelled by the new cancellation token source
                commentOperationsScheduler.StartNew();

                // Delete comments from the document (do this on the UI thread to make sure
                // it's not concurrent with other comment calls)
                if (!IsClosing && CommentsRepository.Any())
                {
                    // The deletion is queued on the UI thread and this method does not wait for
                    // it. It is skipped while the document is closing or when there are no
                    // comments in the repository.
                    RhinoApp.InvokeOnUiThread(() => commentManager.DeleteCommentObjectsFromDocument(RhinoDoc.ActiveDoc));
                }

                // Resets the state of all comments that are being tracked.
                // Due to cancellation on the tasks above, this should be safe. Above we also flush
                // the commentOperationsScheduler.
                // Note: We should ALWAYS do this, in case we decide to start ignoring
                // cancellation for any of the tasks above (or some other task that this
                // needs to happen after).
                commentManager.Reset();
            }
            finally
            {
                backendCommentMonitor.IsPaused = false;
            }

            // If the asset is published and the asset override is true, we need to fetch comments from the backend.
            // Here we handle situations where the user has all assets of a commit selected but not the asset that an
            // update is being applied to.
            if (GeometryAsset.IsPublished && (assetOverride || IsAssetCreatedFromThisDocument()))
            {
                // This reads the token after the Cancel above, so it comes from a newly created
                // source and is not already cancelled.
                await backendCommentMonitor.RequestAlmetiaCommentsFromBackend(Project, [GeometryAsset.Id], CommentsCancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// This method is responsible for updating <see cref="RhinoNoodleProjectViewModel.Mentions"/> asynchronously (from web request). As part
        /// of this process, the Rhino plugin also updates the mentions in the <see cref="CommentEditorViewModel"/> class.
        /// </summary>
        public void RequestMentionableUsersRefresh()
        {
            MentionedUsers.RefreshUsersList(OrganizationId, Project);
        }
        #endregion

        #region Helpers
        /// <inheritdoc/>
        protected override string GetDefaultGeometryAssetName()
        {
            // If there is a lastOpenedALMETIAFilePath, take that name and display it in the textbox until the user types something.
            // Otherwise, default to empty string.
            string lastOpenedALMETIAFilePath = PluginFacade.GetService<RhinoDocEventsManager>().LastOpenedFilePath ?? string.Empty;
            // Falls back to an empty string when there is no active document.
            return RhinoDoc.ActiveDoc?.GetAlmetiaName(lastOpenedALMETIAFilePath) ?? string.Empty;
        }
        #endregion

        #region Events

        /// <summary>
        /// Whenever the project changes (to either a different, valid project or a disconnected state),
        /// we need to update the grid view model's properties (i.e., <see cref="NoodleProjectViewModel.Project"/>).
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A change to the whole project and a change to its ProjectId are handled the same
                // way, because either one changes which users can be mentioned.
                case nameof(Project):
                case nameof(Project.ProjectId):
                    ProjectViewModel.Project = Project;
                    RequestMentionableUsersRefresh();
                    break;
                case nameof(Project.ProjectName):
                    // The name is ignored until the view model has a project to attach it to.
                    if (ProjectViewModel.Project is not null)
                    {
                        ProjectViewModel.ProjectName = ProjectName;
                    }
                    break;
                case nameof(DocumentId):
                    ProjectViewModel.DocumentId = DocumentId;
                    break;
                case nameof(StreamEnabled):
                    ProjectViewModel.Streaming = StreamEnabled;
                    break;
                case nameof(PublishEnabled):
                    ProjectViewModel.Publishing = PublishEnabled;
                    break;
                case nameof(IsConnectionLostDuringStreaming):
                    if (IsConnectionLostDuringStreaming)
                    {
                        ProjectViewModel.ShowConnectionLostDuringStreaming();
                    }
                    else
                    {
                        ProjectViewModel.ClearConnectionLostDuringStreaming();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Refresh mentionable users when the view-model organization becomes available.
        /// </summary>
        private void OnProjectViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A refresh that ran before the organization id was known could not complete, so the
            // list is refreshed again once the id arrives.
            if (e.PropertyName == nameof(NoodleProjectViewModel.OrganizationId))
            {
                RequestMentionableUsersRefresh();
            }
        }

        /// <summary>
        /// Whenever the Mentioned user list has been updated, update any asset comments' mentions so that the username mentions are highlighted.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMentionedUsersUpdated(object sender, EventArgs e)
        {
            UpdateCommentEditorMentions();
        }

        /// <summary>
        /// Refreshes the mentions on the comment editor and the project view model after the user list changes.
        /// </summary>
        private void UpdateCommentEditorMentions()
        {
            // Copied once so the editor and the project view model both receive the same list
            // instance.
            var mentions = MentionedUsers.Users.ToList();

            if (commentEditorViewModel is not null)
            {
                commentEditorViewModel.Mentions = mentions;
            }

            if (ProjectViewModel is not null)
            {
                ProjectViewModel.Mentions = mentions;
            }
        }

        /// <summary>
        /// Update the comments (and comment triggers) displayed in the Rhino document whenever the
        /// object selection changes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCoordinatorGeometrySelectionChanged(object sender, Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection.AssetSelectionSnapshot e)
        {
            // Not awaited: an exception in UpdateComments is not observed here, and overlapping
            // runs are handled by cancelling the previous run.
            UpdateComments();
        }
        #endregion
    }
}
