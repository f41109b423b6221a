namespace Zalsavex.Plugin.Rhino.Streaming;

using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using global::Rhino.Display;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.Rhino.Config;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Managers;
using Zalsavex.Plugin.Rhino.Metadata;
using Zalsavex.Plugin.Rhino.UI;
using Zalsavex.Plugin.UI.ViewModels;

/// <summary>
/// State information for the current streaming session.
/// </summary>
internal class RhinoStreamingState : StreamingState, IDisposable
{
    /// <summary>
    /// Created lazily by CommentsCancellationTokenSource and replaced once cancelled, so read it
    /// only through that property; Dispose is the only direct access.
    /// </summary>
    private CancellationTokenSource commentsCancellationTokenSource;
    private readonly CommentManager commentManager;
    private readonly RhinoCommentOperationsScheduler commentOperationsScheduler;
    private readonly RhinoBackendCommentMonitor backendCommentMonitor;
    private readonly CommentEditorViewModel commentEditorViewModel;
    private readonly MetadataManager metadataManager;

    /// <summary>
    /// Gets the backend comment monitor for this streaming session.
    /// </summary>
    internal RhinoBackendCommentMonitor BackendCommentMonitor => this.backendCommentMonitor;

    /// <summary>
    /// Gets or sets a value indicating whether an import is currently in progress.
    /// </summary>
    public bool ImportInProgress { get; set; } = false;

    /// <summary>
    /// Gets or sets the comments repository.
    /// </summary>
    public RhinoCommentsRepository CommentsRepository { get; set; }

    /// <summary>
    /// Gets/sets a value indicating whether Rhino events are being collected.
    /// </summary>
    /// <Remarks>We don't want auto-backup events to be collected.</Remarks>
    public bool CollectEvents { get; set; } = true;

    /// <summary>
    /// Gets a collection of users available for @mentions.
    /// </summary>
    public MentionableUsers MentionedUsers { get; }

    /// <summary>
    /// Gets the streaming progress reporter.
    /// </summary>
    public IStreamProgressReporter StreamProgressReporter { get; }

    /// <summary>
    /// Gets or set snapshot of the document.
    /// </summary>
    public Snapshot DocumentSnapshot { get; set; } = new Snapshot();

    /// <summary>
    /// Gets or sets a value indicating whether a unit change event was deferred to a background task that needs
    /// to be updated when the task has the UI thread.
    /// </summary>
    public bool PendingUnscaledUnitChange { get; set; } = false;

    /// <summary>
    /// Gets the project view model.
    /// </summary>
    public NoodleProjectViewModel ProjectViewModel { get; }

    /// <summary>
    /// Gets or sets the organization associated with this stream.
    /// </summary>
    public override Guid? OrganizationId
    {
        get => this.ProjectViewModel.OrganizationId;
        set => this.ProjectViewModel.OrganizationId = value;
    }

    /// <summary>
    /// Gets a valid cancellation token source for cancelling currently running comment operations.
    /// If required, it will be created and disposed on request.
    /// </summary>
    internal CancellationTokenSource CommentsCancellationTokenSource
    {
        get
        {
            // A source that has already been cancelled is never handed out again, because callers
            // expect a token that can still be cancelled for the next operation.
            if (this.commentsCancellationTokenSource != null && !this.commentsCancellationTokenSource.IsCancellationRequested)
            {
                return this.commentsCancellationTokenSource;
            }

            // The cancelled source is disposed before it is replaced, so a token taken from it
            // earlier stays cancelled but must not be used to register new callbacks.
            this.commentsCancellationTokenSource?.Dispose();
            this.commentsCancellationTokenSource = new CancellationTokenSource();

            return this.commentsCancellationTokenSource;
        }
    }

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
        this.commentManager = commentManager.ThrowIfNull(nameof(commentManager));
        this.commentOperationsScheduler = commentOperationsScheduler.ThrowIfNull(nameof(commentOperationsScheduler));
        this.commentEditorViewModel = commentEditorViewModel.ThrowIfNull(nameof(commentEditorViewModel));
        this.metadataManager = metadataManager.ThrowIfNull(nameof(metadataManager));
        this.StreamProgressReporter = streamProgressReporter.ThrowIfNull(nameof(streamProgressReporter));
        this.CommentsRepository = commentsRepository.ThrowIfNull(nameof(commentsRepository));
        // These helpers are built here with this session's services, not resolved from the
        // container, so each streaming state owns its own instances and disposes them in Dispose.
        this.MentionedUsers = ActivatorUtilities.CreateInstance<MentionableUsers>(serviceProvider);
        this.ProjectViewModel = ActivatorUtilities.CreateInstance<RhinoNoodleProjectViewModel>(serviceProvider, this.StreamProgressReporter);
        // The monitor receives this state, so it must be created after the comment fields it may
        // read are already assigned.
        this.backendCommentMonitor = ActivatorUtilities.CreateInstance<RhinoBackendCommentMonitor>(serviceProvider, this);

        // Let the shared coordinator drive asset-scoped project state.
        this.ProjectViewModel.BindAssetSelection(this.GeometrySelection);
        // Refresh backend comments whenever the selected published Rhino asset changes.
        this.GeometrySelection.SelectionChanged += this.OnCoordinatorGeometrySelectionChanged;

        // Subscriptions are made last, after every collaborator exists, so no handler runs against
        // a half-built state.
        this.PropertyChanged += this.OnPropertyChanged;
        this.ProjectViewModel.PropertyChanged += this.OnProjectViewModelPropertyChanged;
        this.MentionedUsers.UserListRefreshed += this.OnMentionedUsersUpdated;
    }

    public void Dispose()
    {
        // Every subscription made in the constructor is removed here; a handler added there needs
        // a matching removal, or disposed view models keep this state alive.
        this.PropertyChanged -= this.OnPropertyChanged;
        this.GeometrySelection.SelectionChanged -= this.OnCoordinatorGeometrySelectionChanged;
        this.ProjectViewModel.PropertyChanged -= this.OnProjectViewModelPropertyChanged;
        this.MentionedUsers.UserListRefreshed -= this.OnMentionedUsersUpdated;

        // The backend comment monitor is stopped and disposed here.
        this.backendCommentMonitor.Dispose();
        this.ProjectViewModel.Dispose();
        this.commentsCancellationTokenSource?.Dispose();
        this.MentionedUsers.Dispose();
    }

    public override string ToString()
    {
        string result = base.ToString();

        result += $", document snapshot contains {this.DocumentSnapshot.Assets.Count} assets";

        return result;
    }

    public override void ResetMetadata()
    {
        base.ResetMetadata();

        this.DocumentSnapshot = new Snapshot();
        this.PendingUnscaledUnitChange = false;
    }

    /// <summary>
    /// Wrapper changing project and the logic handling the change.
    /// </summary>
    public bool ChangeProject(DomainProject project, bool requestMetadata = true)
    {
        if (project is not null && !project.IsDisconnected())
        {
            this.logger.LogInformation("Project changed - {ProjectName} ({ProjectId}).", project.ProjectName, project.ProjectId);
        }
        else
        {
            this.logger.LogInformation("Project disconnected.");
        }

        try
        {
            // Session state is cleared before the new project is assigned, so nothing from the
            // previous project survives into the new one.
            this.ClearSessionState();

            // Assigning Project raises PropertyChanged, which pushes the project into the view
            // model and refreshes the mentionable users.
            this.Project = project;

            // Start/stop comment monitoring based on project connection
            if (project is not null && project.ProjectId != 0)
            {
                this.backendCommentMonitor.StartMonitoring(project);
            }
            else
            {
                this.backendCommentMonitor.StopMonitoring();
            }

            // Metadata is requested only for a connected project in a document that has an id;
            // DisconnectDocument clears the id and passes null, so nothing is requested.
            if (requestMetadata && this.DocumentId.HasValue && project is not null && !project.IsDisconnected())
            {
                this.metadataManager.Request(this.Project, this.DocumentId.Value);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Failures are logged and reported through the false return value rather than thrown,
            // so event-driven callers keep running.
            this.logger.LogError(ex, "Error changing project.");
        }

        return false;
    }

    /// <summary>
    /// Called when 'New' was selected to disconnect from previous document as needed.
    /// </summary>
    public void DisconnectDocument()
    {
        // The document id is cleared before the project change, so ChangeProject finds no
        // DocumentId and skips the metadata request.
        this.ResetDocumentId();
        this.ProjectViewModel.IsShowSaveRecommendedStatus = true;
        this.ChangeProject(null);
    }

    public bool IsAssetCreatedFromThisDocument()
    {
        return this.GeometryAsset.DocumentId == this.DocumentId;
    }

    public void UpdateCommentTargetsForUnitChange(global::Rhino.RhinoDoc rhinoDoc)
    {
        // This does nothing unless a unit change was deferred, so it can be called on every
        // UI-thread pass.
        if (!this.PendingUnscaledUnitChange)
        {
            return;
        }

        this.commentManager.UpdateTargetsFromDocument(rhinoDoc);
        this.PendingUnscaledUnitChange = false;
    }

    /// <summary>
    /// Asynchronously applies pending backend comments for the current or updated geometry asset context.
    /// </summary>
    /// <remarks>This method deletes any existing comment objects from the active document if comments are
    /// currently present in the repository, skips deletion if no comments exist, then fetches and displays the latest
    /// asset comments. The operation is cancelled if a concurrent comment update is in progress or the operation is
    /// superseded by a new request.</remarks>
    /// <param name="assetOverride">If true, comments are refreshed for the selected Rhino asset even when that asset was created from a different document.</param>
    /// <returns>A task that represents the asynchronous comment-update operation.</returns>
    public async Task UpdateComments(bool assetOverride = false)
    {
        try
        {
            // The monitor is paused while local comment objects are torn down, so backend results
            // cannot be applied halfway through the reset; finally always resumes it, even if a
            // step throws.
            this.backendCommentMonitor.IsPaused = true;
            // Cancelling makes any earlier comment request stop; the property then returns a fresh
            // source for the request below.
            this.CommentsCancellationTokenSource.Cancel();
            this.commentOperationsScheduler.StartNew();

            if (!this.IsClosing && this.CommentsRepository.Any())
            {
                // Document objects may only be changed on the UI thread, so the deletion is
                // marshalled there.
                global::Rhino.RhinoApp.InvokeOnUiThread(() =>
                {
                    this.commentManager.DeleteCommentObjectsFromDocument(global::Rhino.RhinoDoc.ActiveDoc);
                });
            }

            // The manager is reset even when the repository is empty or the document is closing.
            this.commentManager.Reset();
        }
        finally
        {
            this.backendCommentMonitor.IsPaused = false;
        }

        // Unpublished assets have no backend comments; assets from another document are skipped
        // unless assetOverride is set.
        if (!this.GeometryAsset.IsPublished || (!assetOverride && !this.IsAssetCreatedFromThisDocument()))
        {
            return;
        }

        // The token comes from the fresh source created by the Cancel above, so a later call to
        // UpdateComments cancels this request.
        await this.backendCommentMonitor.RequestAlmetiaCommentsFromBackend(this.Project, new[] { this.GeometryAsset.Id }, this.CommentsCancellationTokenSource.Token);
    }

    /// <summary>
    /// Send a request to the model web interface to refresh the list of mentionable users for this project.
    /// </summary>
    public void RequestMentionableUsersRefresh()
    {
        this.MentionedUsers.RefreshUsersList(this.OrganizationId, this.Project);
    }

    /// <inheritdoc />
    protected override string GetDefaultGeometryAssetName()
    {
        // If no file was opened, an empty path is passed; with no active document the name is
        // empty.
        string lastFile = PluginFacade.GetService<RhinoDocEventsManager>().LastOpenedFilePath ?? string.Empty;
        return global::Rhino.RhinoDoc.ActiveDoc?.GetAlmetiaName(lastFile) ?? string.Empty;
    }

    private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Policy: normally only update project view model properties that, when changed,
        // require a full redraw of the view. Otherwise, we risk performance issues.
        switch (e.PropertyName)
        {
            case nameof(Project):
            // Project and ProjectId changes both sync the project and refresh mentions, because
            // either can change which users can be mentioned.
            case nameof(ProjectId):
                this.ProjectViewModel.Project = this.Project;
                this.RequestMentionableUsersRefresh();
                break;

            case nameof(ProjectName):
                // The name is skipped while the view model has no project, so no name is shown for
                // a disconnected session.
                if (this.ProjectViewModel.Project is null)
                {
                    break;
                }

                this.ProjectViewModel.ProjectName = this.ProjectName;
                break;

            case nameof(DocumentId):
                this.ProjectViewModel.DocumentId = this.DocumentId;
                break;

            case nameof(StreamEnabled):
                this.ProjectViewModel.Streaming = this.StreamEnabled;
                break;

            case nameof(PublishEnabled):
                this.ProjectViewModel.Publishing = this.PublishEnabled;
                break;

            case nameof(IsConnectionLostDuringStreaming):
                if (this.IsConnectionLostDuringStreaming)
                {
                    this.ProjectViewModel.ShowConnectionLostDuringStreaming();
                }
                else
                {
                    this.ProjectViewModel.ClearConnectionLostDuringStreaming();
                }

                break;
        }
    }

    private void OnProjectViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The organization id is stored on the view model, so a change there also changes the
        // mentionable user list.
        if (e.PropertyName == nameof(RhinoNoodleProjectViewModel.OrganizationId))
        {
            this.RequestMentionableUsersRefresh();
        }
    }

    private void OnMentionedUsersUpdated(object sender, EventArgs e)
    {
        this.UpdateCommentEditorMentions();
    }

    private void OnCoordinatorGeometrySelectionChanged(object sender, AssetSelectionSnapshot e)
    {
        // The task is not awaited; any exception inside it is not seen by the event raiser.
        this.UpdateComments();
    }

    private void UpdateCommentEditorMentions()
    {
        // The list is copied once and the same copy is given to both consumers, so they see
        // identical mentions.
        var mentions = this.MentionedUsers.Users.ToList();

        if (this.commentEditorViewModel != null)
        {
            this.commentEditorViewModel.Mentions = mentions;
        }

        if (this.ProjectViewModel != null)
        {
            this.ProjectViewModel.Mentions = mentions;
        }
    }
}
