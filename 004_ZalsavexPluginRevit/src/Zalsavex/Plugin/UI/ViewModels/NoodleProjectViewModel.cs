/*
 * Backs the document's sharing panel: it holds the chosen organization, project and geometry and
 * sheet-set assets, turns stream and publish progress events into a progress bar value and
 * serialized formatted text, and runs a separate import flow tracked through ImportState. Changing
 * OrganizationId clears the project and subscribes to that organization's project list. Each
 * snapshot of that list rebuilds Projects and may restore the project last chosen for the
 * organization. Changing Project empties assets and boards and swaps the per-project subscriptions
 * for assets, board updates, deletions and access changes. Asset selection is owned by
 * AssetSelectionCoordinators attached after construction through BindAssetSelection: commands and
 * name typing become intents, and coordinator snapshots come back as new AssetViewModels. Panel
 * switches go through SetActivePanel so that deprecation and blocked access override the requested
 * panel, and Dispose releases every subscription and handler.
 */
namespace Zalsavex.Plugin.UI.ViewModels
{
    using AlmetiaTextSerializer = Almetia.Core.Serialization.Json.AlmetiaJsonSerializer;
    using Zalsavex.Plugin.Core;
    using Zalsavex.Plugin.Core.Comments;
    using Zalsavex.Plugin.Core.Events;
    using Zalsavex.Plugin.Core.Extensions;
    using Zalsavex.Plugin.Core.Hosting;
    using Zalsavex.Plugin.Core.Import;
    using Zalsavex.Plugin.Core.Import.Progress;
    using Zalsavex.Plugin.Core.Managers;
    using Zalsavex.Plugin.Core.Messaging;
    using Zalsavex.Plugin.Core.Models;
    using Zalsavex.Plugin.Core.Models.Domain;
    using Zalsavex.Plugin.Core.Options;
    using Zalsavex.Plugin.Core.Progress;
    using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
    using Zalsavex.Plugin.Core.State;
    using Zalsavex.Plugin.Core.SyncStatus;
    using Zalsavex.Plugin.Core.Text;
    using Zalsavex.Plugin.Core.Transport;
    using Zalsavex.Plugin.Core.Utilities;
    using Zalsavex.Plugin.Core.Validation;
    using Zalsavex.Plugin.Localization;
    using Zalsavex.Plugin.Resources;
    using Zalsavex.Plugin.UI.Abstractions;
    using Zalsavex.Plugin.UI.Commands;
    using Zalsavex.Plugin.UI.Models;
    using Zalsavex.Plugin.UI.States;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using System.Windows.Input;

    using Resource = Zalsavex.Plugin.Resources.UIStrings;

    public class NoodleProjectViewModel : NotifyPropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Display name of the placeholder entry with ProjectId 0 that EnsureNoneProjectOption adds
        /// to project lists from older backends; the ProjectId setter treats 0 as no project at
        /// all.
        /// </summary>
        private const string NoneProjectName = "None";

        /// <summary>
        /// Taken only around the final Boards assignment in UpdateBoards; no other member locks on
        /// it.
        /// </summary>
        private readonly object updateBoardLock = new object();

        /// <summary>
        /// Accumulates counts and flags for the current stream: conversion and publish counts,
        /// failures, warnings, canceled and published flags. OnStreamStarting resets it and
        /// OnStreamFinished turns it into the final message through CreateStreamResult. The
        /// PublishingSheets setter also writes here, and RefreshAllowSelection reads this copy
        /// rather than the field.
        /// </summary>
        private readonly StreamingProgressInfo streamingProgressInfo = new StreamingProgressInfo();

        // Tracks the last selected project per organization so the picker can be restored after the
        // coordinator clears it and the org round trips through zero (None).
        private readonly Dictionary<Guid, DomainProject> trackedProjectsByOrg = new Dictionary<Guid, DomainProject>();

        /// <summary>
        /// Resolved from PluginHost rather than injected; IsAccessBlocked reads the stored
        /// subscription status for an organization from it, and
        /// ResubscribeOrganizationStateBindings watches it for changes.
        /// </summary>
        private readonly StateRegistry<Guid, OrganizationState> orgStates;
        /// <summary>
        /// Watches the current organization's SubscriptionStatus; it is disposed and replaced on
        /// every ResubscribeOrganizationStateBindings call and disposed again in Dispose.
        /// </summary>
        private IDisposable orgSubscriptionStatusSubscription;

        /// <summary>
        /// Protected so derived view models can reach it; in this class it is used only to list
        /// boards in UpdateBoards.
        /// </summary>
        protected readonly ITransport transport;

        protected readonly ILogger logger;

        /// <summary>
        /// Parent view model supplying sign-in, deprecation and access-blocked flags, the
        /// organizations list with its fetch semaphore, a shared cancellation token, the retry
        /// policy and the environment mode passed to every status indicator.
        /// </summary>
        private readonly NoodleViewModel noodleViewModel;

        private readonly IUserSettingsSyncManager userSettingsManager;
        private readonly IStreamProgressReporter streamProgressReporter;
        private readonly IProjectAssetsService projectAssetsService;
        /// <summary>
        /// Starts imports; SetImporting keeps a new ImportState attached only if TryStartImport
        /// accepts it.
        /// </summary>
        private readonly ISyncRequestsDispatcher syncDispatcher;
        private readonly IProjectsService projectsService;
        private readonly IBackendNotificationService notifications;

        /// <summary>
        /// Replaced as a whole by OnProjectsListUpdated and ResetProjectsService instead of being
        /// edited in place, so bindings receive a new collection for each snapshot.
        /// </summary>
        private ObservableCollection<DomainProject> projects = new ObservableCollection<DomainProject>();
        /// <summary>
        /// Null means no organization chosen yet; most organization-dependent paths (project
        /// tracking, subscriptions, access checks) treat Guid.Empty the same as null.
        /// </summary>
        private Guid?               organizationId;
        private DomainProject       project;
        private List<DomainThreeDModelDynamicAsset> geometryAssets = new List<DomainThreeDModelDynamicAsset>();
        private List<DomainThreeDModelDynamicAsset>         sheetSetAssets  = new List<DomainThreeDModelDynamicAsset>();
        private IEnumerable<DomainBoard>                    boards          = Enumerable.Empty<DomainBoard>();
        private bool                                        streaming;
        private bool                                        publishing;
        private bool                                        publishingSheets;
        private bool                                        allowSelection  = true;
        private double                                      progressBarValue;
        private string                                      progressBarText;
        private IEnumerable<DomainComment>                  comments        = Enumerable.Empty<DomainComment>();
        /// <summary>
        /// Per-project notification subscriptions; the Project setter disposes and nulls all four
        /// before it creates new ones, so at most one of each is alive.
        /// </summary>
        private SubscriptionToken                           assetsSubscriptionToken;
        private SubscriptionToken                           boardSubscriptionToken;
        private SubscriptionToken                           objectDeletedSubscriptionToken;
        private SubscriptionToken                           projectAccessSubscriptionToken;
        private StreamResultStatus                          streamResultStatus;
        private bool                                        isShowSaveRecommendedStatus;
        /// <summary>
        /// True only while OnOrganizationIdChanged resets ProjectId to 0. The Project setter then
        /// keeps the tracked project of the newly selected organization instead of removing it, so
        /// TryRestoreSavedProjectSelection can select it again once that organization's projects
        /// arrive.
        /// </summary>
        private bool                                        suppressProjectSelectionMapClear;
        /// <summary>
        /// True only for the duration of the assignment in SetOrganizationFromUser; it tells
        /// OnOrganizationIdChanged to call DisconnectStreamingProject before clearing the project.
        /// </summary>
        private bool                                        userOrganizationChange;
        /// <summary>
        /// Set by SetOrganizationFromUser and read by ShouldIgnoreProjectConfig; once set it stays
        /// set for the life of this instance.
        /// </summary>
        private bool                                        ignoreForeignProjectConfig;
        private SubscriptionToken                           projectsSubscriptionToken;
        private bool                                        isShowNoProjectsMessage;
        private bool                                        isNewGeometryAssetInProgress;
        private bool                                        isNewSheetAssetInProgress;
        /// <summary>
        /// Cancelled and replaced at the start of each UpdateBoards call, so a board request still
        /// in flight for an earlier project or refresh is cancelled.
        /// </summary>
        private CancellationTokenSource                     updateBoardCancellationSource;
        private bool                                        isLiveStreamChecked;
        private List<DomainUser>                            mentions;
        private bool                                        showResolvedComments;
        private Dictionary<Guid, CommentSources>            commentSources  = new Dictionary<Guid, CommentSources>();
        private readonly SyncStatusInfo                     syncStatusInfo;
        private readonly SyncStatusInfo                     assetsSyncStatusInfo;
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private string                                      activeView3DId;
        private string                                      activeSheetSetId;
        /// <summary>
        /// SetEditModeBlocked sets it to "publish" or "stream" so the blocked panel can name the
        /// action that was refused.
        /// </summary>
        private string                                      revitEditModeBlockedAction;
        private string                                      activeSheetSetName = string.Empty;
        private AssetViewModel                              geometryAssetViewModel = new AssetViewModel();
        private AssetViewModel                              sheetSetAssetViewModel = new AssetViewModel();
        private Guid                                        selectedCommentId;
        /// <summary>
        /// These two flags drive ShouldShowConnectionLostMessage: the lost-connection text stays
        /// until OnPublishingFinished reports a successful publish after the connection was lost,
        /// which sets hasPublishedAfterReconnect.
        /// </summary>
        private bool                                        isConnectionLostDuringStreaming;
        private bool                                        hasPublishedAfterReconnect;
        private IEnumerable<RevitViewOrSheetSetItem>        views3D     = Enumerable.Empty<RevitViewOrSheetSetItem>();
        private IEnumerable<RevitViewOrSheetSetItem>        sheetSets   = Enumerable.Empty<RevitViewOrSheetSetItem>();
        /// <summary>
        /// Panel id bound by the UI. Values used in this class include signIn, share, streaming,
        /// comments, none, updateRequired, subscriptionNotValid and revitEditModeBlocked.
        /// </summary>
        private string                                      activePanel = "signIn";
        /// <summary>
        /// Null until BindAssetSelection runs, and sheetSelection may stay null; each use outside
        /// BindAssetSelection is null-conditional or null-checked, so missing coordinators make
        /// selection calls no-ops.
        /// </summary>
        private AssetSelectionCoordinator                   geometrySelection;
        private AssetSelectionCoordinator                   sheetSelection;

        /// <summary>
        /// Read from CurrentValue on every access, so a changed options value applies at the next
        /// check without rebuilding the view model.
        /// </summary>
        private bool UseZalsavex2Backend => coreOptionsMonitor.CurrentValue.IsZalsavex2;

        /// <summary>
        /// Stores the dependencies, creates three independent sync indicators, chooses the first
        /// panel, builds the commands defined here and hooks the progress reporter. Coordinators
        /// are attached later through BindAssetSelection, and the organization is chosen later
        /// through Activate or UpdateOrganization.
        /// </summary>
        public NoodleProjectViewModel(NoodleViewModel noodleViewModel,
                                      IStreamProgressReporter streamProgressReporter,
                                      IUserSettingsSyncManager userSettingsManager,
                                      ITransport transport,
                                      IProjectAssetsService projectAssetsService,
                                      IProjectsService projectsService,
                                      IBackendNotificationService notifications,
                                      IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
                                      ISyncRequestsDispatcher syncDispatcher,
                                      ILogger logger)
        {
            this.noodleViewModel        = noodleViewModel;
            this.streamProgressReporter = streamProgressReporter;
            this.userSettingsManager    = userSettingsManager;
            this.transport              = transport;
            this.projectAssetsService   = projectAssetsService;
            this.syncDispatcher         = syncDispatcher.ThrowIfNull(nameof(syncDispatcher));
            this.projectsService        = projectsService.ThrowIfNull(nameof(projectsService));
            this.notifications          = notifications.ThrowIfNull(nameof(notifications));
            this.coreOptionsMonitor     = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
            this.logger                 = logger.ThrowIfNull(nameof(logger));
            orgStates                   = PluginHost.Instance.GetService<StateRegistry<Guid, OrganizationState>>();

            AccessBlockedViewModel = new AccessBlockedViewModel();
            // Three indicators, each with its own new Guid: syncStatusInfo tracks board loading,
            // assetsSyncStatusInfo tracks the project's asset list, and importAssetsSyncStatusInfo
            // tracks the import project's asset list.
            syncStatusInfo = new SyncStatusInfo(Guid.NewGuid(), coreOptionsMonitor);
            assetsSyncStatusInfo = new SyncStatusInfo(Guid.NewGuid(), coreOptionsMonitor);
            importAssetsSyncStatusInfo = new SyncStatusInfo(Guid.NewGuid(), coreOptionsMonitor);

            // Deprecation wins over blocked access, which wins over being signed in; when none
            // applies, the field default "signIn" stays.
            if (noodleViewModel.IsDeprecated)
            {
                activePanel = "updateRequired";
            }
            else if (noodleViewModel.IsAccessBlocked)
            {
                activePanel = "subscriptionNotValid";
            }
            else if (noodleViewModel.IsSignedIn)
            {
                activePanel = "share";
            }

            // Both starting asset view models are hooked here. The GeometryAsset and SheetSetAsset
            // setters move the handler whenever a coordinator snapshot replaces them, so name
            // typing always reaches OnAssetPropertyChanged.
            geometryAssetViewModel.PropertyChanged += OnAssetPropertyChanged;
            sheetSetAssetViewModel.PropertyChanged += OnAssetPropertyChanged;

            // Reads Project and GeometryAsset when the command runs, not when it is built; with no
            // asset the link is built with Guid.Empty as the model id.
            OpenInZalsavexCommand = new RelayCommand(() => OpenModelInZalsavex(Project, GeometryAsset?.ObjectId ?? Guid.Empty));

            OpenHelpRevit3dCommand = new RelayCommand(() => ProcessUtilities.StartProcess("https://help.autodesk.com/view/RVT/2024/ENU/?guid=GUID-B3354433-8ED8-4DA7-8078-C2514195BEB5"));

            OpenHelpRevitSheetsCommand = new RelayCommand(() => ProcessUtilities.StartProcess("https://help.autodesk.com/view/RVT/2024/ENU/?guid=GUID-C9D5E601-C402-41A4-8521-4233EC8B03D3"));

            // Enabled only for a non-null parameter. An Id of Guid.Empty starts a new draft with
            // the given name, and any other Id selects that existing asset.
            ChangeGeometryAssetCommand = new RelayCommand<ChangeAssetCommandParameter>(ApplyGeometrySelectionIntent, p => p != null);

            ChangeSheetAssetCommand = new RelayCommand<ChangeAssetCommandParameter>(ApplySheetSelectionIntent, p => p != null);

            // Accepts only "3D" or "Sheet", the two values CancelNewAssetDraft handles.
            CancelNewAssetDraftCommand = new RelayCommand<string>(
                CancelNewAssetDraft, p => (p == "3D" || p == "Sheet"));

            // Refreshes projects, then assets, then boards. UpdateBoards returns a Task that is
            // not awaited, so the command returns while the board fetch continues.
            RefreshRemoteCommand = new RelayCommand(() =>
            {
                RefreshProjects();
                UpdateAssets();
                UpdateBoards();
            });

            // Re-routes a panel request after storing it. Blocked access forces
            // subscriptionNotValid and deprecation forces updateRequired. Otherwise, leaving for
            // any panel other than comments runs CancelCommand, and asking for share while a
            // stream or publish runs shows streaming instead.
            PanelChangedCommand = new RelayCommand<string>(p =>
            {
                if (p == null)
                {
                    logger.LogError("Empty panel ID value.");
                    return;
                }

                // Assigned to the field without a change notification; only the overrides below go
                // through the ActivePanel property.
                activePanel = p;
                if (IsAccessBlocked())
                {
                    SetActivePanel("subscriptionNotValid");
                }
                else if (noodleViewModel.IsDeprecated)
                {
                    SetActivePanel("updateRequired");
                }
                else
                {
                    if (!string.Equals(p, "comments", StringComparison.OrdinalIgnoreCase))
                    {
                        // CancelCommand is null unless assigned from outside, so the ?. call can
                        // do nothing at all.
                        CancelCommand?.ExecuteIfCan();
                    }

                    if (string.Equals(p, "share", StringComparison.OrdinalIgnoreCase) && AnyStreamPublishInProgress)
                    {
                        SetActivePanel("streaming");
                    }
                }
            });

            // Hooked only here and unhooked only in Dispose.
            SubscribeProgressEvents();
        }

        public AccessBlockedViewModel AccessBlockedViewModel { get; set; }

        public Guid? OrganizationId
        {
            get => organizationId;
            // The organization-switch work in OnOrganizationIdChanged runs synchronously inside
            // this setter, and only when SetProperty reports a change.
            set
            {
                if (SetProperty(ref organizationId, value))
                {
                    OnOrganizationIdChanged();
                }
            }
        }

        public ObservableCollection<DomainProject> Projects { get => projects; set => SetProperty(ref projects, value); }

        /// <summary>
        /// Plain property without change notification; ProcessAssets passes it to both coordinators
        /// when reconciling backend assets.
        /// </summary>
        public Guid?                                DocumentId           { get; set; }
        public List<DomainThreeDModelDynamicAsset>  GeometryAssets       { get => geometryAssets; set => SetProperty(ref geometryAssets, value); }
        public List<DomainThreeDModelDynamicAsset>  SheetSetAssets       { get => sheetSetAssets; set => SetProperty(ref sheetSetAssets, value); }
        public IEnumerable<DomainBoard>             Boards               { get => boards; set => SetProperty(ref boards, value); }

        public DomainProject Project
        {
            get => project;
            set
            {
                // On a real change: update the per-organization memory, clear comments, clear both
                // selections with reason ProjectSwitch, empty the asset and board lists, reset
                // progress, and drop the old subscriptions. Then a disconnected project gets empty
                // drafts, while a connected one gets new subscriptions. A streaming panel falls
                // back to the default panel.
                if (SetProperty(ref project, value))
                {
                    // Remembers the project for the current real organization so it can be
                    // restored later. A null or disconnected value forgets it, unless
                    // OnOrganizationIdChanged has set the suppression flag.
                    if(this.OrganizationId.HasValue && this.OrganizationId.Value != Guid.Empty)
                    {
                        if (value == null || value.IsDisconnected())
                        {
                            if (!suppressProjectSelectionMapClear)
                            {
                                trackedProjectsByOrg.Remove(this.OrganizationId.Value);
                            }
                        }
                        else
                        {
                            trackedProjectsByOrg[this.OrganizationId.Value] = value;
                        }
                    }

                    Comments       = Enumerable.Empty<DomainComment>();
                    // Computed once because value is used again after several calls that could
                    // trigger nested property changes.
                    var disconnect = value.IsDisconnected();
                    geometrySelection?.Apply(AssetSelectionIntent.Clear(AssetSelectionChangeReason.ProjectSwitch));
                    sheetSelection?.Apply(AssetSelectionIntent.Clear(AssetSelectionChangeReason.ProjectSwitch));

                    GeometryAssets = new List<DomainThreeDModelDynamicAsset>();
                    SheetSetAssets = new List<DomainThreeDModelDynamicAsset>();
                    Boards         = Enumerable.Empty<DomainBoard>();
                    ResetProgressBar(resetText: true);
                    // Runs after Boards is emptied. For a disconnected project it only empties
                    // Boards again; otherwise it starts a fresh fetch that cancels any earlier
                    // one.
                    UpdateBoards();

                    // The previous project's subscriptions are disposed before new ones are made,
                    // so notifications for it stop reaching this view model.
                    DisposeAssetsSubscription();
                    DisposeBoardSubscription();
                    DisposeObjectDeletedSubscription();
                    DisposeProjectAccessSubscription();

                    if (disconnect)
                    {
                        // With no project there is nothing to sync, so both coordinators see
                        // Synced and receive an unnamed new draft, leaving the name fields empty
                        // and editable.
                        geometrySelection?.SetAssetsSyncStatus(ProjectSyncStatus.Synced);
                        sheetSelection?.SetAssetsSyncStatus(ProjectSyncStatus.Synced);
                        geometrySelection?.Apply(AssetSelectionIntent.NewDraft(null, AssetSelectionChangeReason.UserSelection));
                        sheetSelection?.Apply(AssetSelectionIntent.NewDraft(null, AssetSelectionChangeReason.UserSelection));
                    }
                    else
                    {
                        // SubscribeToProjectAssets sets the list status to Syncing first; Activate
                        // reads that through IsAssetsListSyncing before it creates default drafts.
                        SubscribeToProjectAssets(value);
                        SubscribeToProjectBoardUpdates(value);
                        SubscribeToProjectObjectDeleted(value);
                        SubscribeToProjectAccessChanges(value);
                    }

                    if (string.Equals(ActivePanel, "streaming", StringComparison.OrdinalIgnoreCase))
                    {
                        ResetToDefaultPanel();
                    }
                }
            }
        }

        /// <summary>
        /// The getter returns 0 when there is no project. In the setter, 0 or a negative id clears
        /// Project; a positive id picks the matching entry in Projects or, if none exists, a
        /// placeholder. Example: 42 with no entry 42 assigns new DomainProject { ProjectId = 42,
        /// ProjectName = "" }.
        /// </summary>
        public long ProjectId
        {
            get => Project?.ProjectId ?? 0L;
            set
            {
                DomainProject domainProject = null;
                if (value > 0)
                {
                    domainProject = Projects.FirstOrDefault(p => p.ProjectId == value);
                    if (domainProject == null)
                    {
                        domainProject = new DomainProject { ProjectId = value, ProjectName = string.Empty };
                    }
                }
                Project = domainProject;
            }
        }

        public string ProjectName
        {
            get => Project?.ProjectName;
            // Renames the current project object in place (null is stored as empty) and raises
            // only ProjectName; with no project the value is ignored.
            set
            {
                if (project != null)
                {
                    project.ProjectName = value ?? string.Empty;
                    OnChanged(nameof(ProjectName));
                }
            }
        }

        public AssetViewModel GeometryAsset
        {
            get => geometryAssetViewModel;
            // Called from coordinator snapshots. It moves the PropertyChanged handler from the old
            // view model to the new one, so only the current one reports name typing.
            private set
            {
                var oldValue = geometryAssetViewModel;
                if (SetProperty(ref geometryAssetViewModel, value))
                {
                    if (oldValue != null)
                    {
                        oldValue.PropertyChanged -= OnAssetPropertyChanged;
                    }

                    geometryAssetViewModel.PropertyChanged += OnAssetPropertyChanged;
                }
            }
        }

        public AssetViewModel SheetSetAsset
        {
            get => sheetSetAssetViewModel;
            // The same handler swap as GeometryAsset, for the sheet-set view model.
            private set
            {
                var oldValue = sheetSetAssetViewModel;
                if (SetProperty(ref sheetSetAssetViewModel, value))
                {
                    if (oldValue != null)
                    {
                        oldValue.PropertyChanged -= OnAssetPropertyChanged;
                    }

                    sheetSetAssetViewModel.PropertyChanged += OnAssetPropertyChanged;
                }
            }
        }

        public bool Streaming
        {
            get => streaming;
            // Each of the three busy flags recomputes AllowSelection when it changes.
            set
            {
                if (SetProperty(ref streaming, value))
                {
                    RefreshAllowSelection();
                }
            }
        }

        public bool Publishing
        {
            get => publishing;
            set
            {
                if (SetProperty(ref publishing, value))
                {
                    RefreshAllowSelection();
                }
            }
        }

        public bool PublishingSheets
        {
            get => publishingSheets;
            // Copies the value into streamingProgressInfo before SetProperty, even when it is
            // unchanged, because RefreshAllowSelection and the stream result read that copy.
            set
            {
                streamingProgressInfo.PublishingSheets = value;
                if (SetProperty(ref publishingSheets, value))
                {
                    RefreshAllowSelection();
                }
            }
        }

        /// <summary>
        /// Public setter, but RefreshAllowSelection overwrites it whenever a busy flag, the
        /// projects list or an assets snapshot changes.
        /// </summary>
        public bool AllowSelection
        {
            get => allowSelection;
            set => SetProperty(ref allowSelection, value);
        }

        /// <summary>
        /// Percent from 0 to 100; -1 is the value SetProgressToInfinite writes.
        /// </summary>
        public double ProgressBarValue
        {
            get => progressBarValue;
            set => SetProperty(ref progressBarValue, value);
        }

        /// <summary>
        /// Holds the serializer output of SetProgressFormattedText, or null to clear the text.
        /// </summary>
        public string ProgressBarText
        {
            get => progressBarText;
            set => SetProperty(ref progressBarText, value);
        }

        public DomainProject ImportProject
        {
            get => importProject;
            // On a real change: reset the chosen asset and the list and drop the old subscription.
            // A connected project then shows Syncing, subscribes to asset updates, applies a
            // cached snapshot in the background and asks for a refresh. A null or disconnected
            // project only shows Synced.
            private set
            {
                if (!SetProperty(ref importProject, value))
                {
                    return;
                }

                ImportAsset = new AssetViewModel();
                ImportAssets = new List<DomainThreeDModelDynamicAsset>();
                DisposeImportAssetsSubscription();

                if (value == null || value.IsDisconnected())
                {
                    UpdateImportAssetsSyncStatus(ProjectSyncStatus.Synced);
                    return;
                }

                UpdateImportAssetsSyncStatus(ProjectSyncStatus.Syncing);
                importAssetsSubscription = projectAssetsService.Subscribe(value, OnImportAssetsUpdated);
                // Not awaited; the cached snapshot is applied only if it is Synced and
                // ImportProject still equals this project when the read finishes.
                _ = ApplyCachedImportAssetsAsync(value);
                projectAssetsService.TryRefreshAsync(value, RefreshTrigger.ProjectSelected);
            }
        }

        public List<DomainThreeDModelDynamicAsset> ImportAssets
        {
            get => importAssets;
            private set => SetProperty(ref importAssets, value);
        }

        public AssetViewModel ImportAsset
        {
            get => importAsset;
            private set => SetProperty(ref importAsset, value);
        }

        /// <summary>
        /// AttachImport sets it to true; DetachImport, CompleteImport and ClearImportSelection set
        /// it to false. While it is true, SelectImportProject, SelectImportAsset and
        /// SetImporting(true) return early.
        /// </summary>
        public bool Importing
        {
            get => importing;
            private set => SetProperty(ref importing, value);
        }

        public string ImportProgressText
        {
            get => importProgressText;
            private set => SetProperty(ref importProgressText, value);
        }

        /// <summary>
        /// Percent from 0 to 100, or -1 while the total is unknown or the import is stopping.
        /// </summary>
        public double ImportProgressValue
        {
            get => importProgressValue;
            private set => SetProperty(ref importProgressValue, value);
        }

        public StreamResultStatus                           StreamResultStatus  { get => streamResultStatus; set => SetProperty(ref streamResultStatus, value); }
        public IEnumerable<DomainComment>                   Comments            { get => comments; set => SetProperty(ref comments, value); }
        public Dictionary<Guid, CommentSources>             CommentSources      { get => commentSources; set => SetProperty(ref commentSources, value); }
        public Guid                                         SelectedCommentId   { get => selectedCommentId; set => SetProperty(ref selectedCommentId, value); }
        public bool                                         IsShowSaveRecommendedStatus { get => isShowSaveRecommendedStatus; set => SetProperty(ref isShowSaveRecommendedStatus, value); }
        public bool                                         IsShowNoProjectsMessage { get => isShowNoProjectsMessage; set => SetProperty(ref isShowNoProjectsMessage, value); }
        public bool                                         IsNewGeometryAssetInProgress { get => isNewGeometryAssetInProgress; private set => SetProperty(ref isNewGeometryAssetInProgress, value); }
        public bool                                         IsNewSheetAssetInProgress { get => isNewSheetAssetInProgress; private set => SetProperty(ref isNewSheetAssetInProgress, value); }
        public bool                                         IsLiveStreamChecked { get => isLiveStreamChecked; set => SetProperty(ref isLiveStreamChecked, value); }
        /// <summary>
        /// Forwards to the parent, so the value is shared with it and no change notification is
        /// raised from here.
        /// </summary>
        public bool                                         ShowEditViewSheetSetsHelp { get => noodleViewModel.ShowEditViewSheetSetsHelp; set => noodleViewModel.ShowEditViewSheetSetsHelp = value; }
        public string                                       ActiveSheetSetName   { get => activeSheetSetName; set => SetProperty(ref activeSheetSetName, value); }
        public List<DomainUser>                             Mentions            { get => mentions; set => SetProperty(ref mentions, value); }
        public bool                                         ShowResolvedComments { get => showResolvedComments; set => SetProperty(ref showResolvedComments, value); }
        public SyncStatusInfo                               SyncStatusInfo => syncStatusInfo;
        public SyncStatusInfo                               AssetsSyncStatusInfo => assetsSyncStatusInfo;
        public SyncStatusInfo                               ImportAssetsSyncStatusInfo => importAssetsSyncStatusInfo;
        /// <summary>
        /// Computed, with no change notification of its own; ResetToDefaultPanel and
        /// PanelChangedCommand use it to keep the streaming panel in place.
        /// </summary>
        public bool                                         AnyStreamPublishInProgress => Streaming || Publishing || PublishingSheets;
        public IEnumerable<RevitViewOrSheetSetItem>         Views3d     { get => views3D; set => SetProperty(ref views3D, value); }
        public string                                       Active3dView{ get => activeView3DId; set => SetProperty(ref activeView3DId, value); }
        public IEnumerable<RevitViewOrSheetSetItem>         SheetSets   { get => sheetSets; set => SetProperty(ref sheetSets, value); }
        public string                                       ActiveSheetSet {get => activeSheetSetId; set => SetProperty(ref activeSheetSetId, value);}
        /// <summary>
        /// The public setter skips the deprecation and blocked-access override that SetActivePanel
        /// applies.
        /// </summary>
        public string                                       ActivePanel { get => activePanel; set => SetProperty(ref activePanel, value); }
        public string RevitEditModeBlockedAction               { get => revitEditModeBlockedAction; set => SetProperty(ref revitEditModeBlockedAction, value); }

        /// <summary>
        /// Commands with no initializer in this class stay null until assigned through these
        /// setters; ChangeProjectCommand and CancelCommand are invoked here with ?. for that
        /// reason.
        /// </summary>
        public ICommand                                     ChangeProjectCommand            { get; set; }
        public ICommand                                     ChangeStreamingCommand          { get; set; }
        public ICommand                                     ChangePublishingCommand         { get; set; }
        public ICommand                                     OpenHelpRevit3dCommand          { get; set; }
        public ICommand                                     OpenHelpRevitSheetsCommand      { get; set; }
        public ICommand                                     ShowLegacySheetSetLearnMoreCommand { get; set; }
        public ICommand                                     ChangePublishingSheetsCommand   { get; set; }
        public ICommand                                     EditRevit3dViewCommand    { get; set; }
        public ICommand                                     EditRevitSheetSetCommand  { get; set; }
        public ICommand                                     DisconnectProjectCommand    { get; set; }
        public ICommand                                     OpenInZalsavexCommand          { get; set; }
        public ICommand                                     PlaceCommentCommand         { get; set; }
        public ICommand                                     SelectCommentCommand        { get; set; }
        public ICommand                                     SetCommentStatusCommand     { get; set; }
        public ICommand                                     DeleteCommentCommand        { get; set; }
        public ICommand                                     CancelCommand               { get; set; }
        public ICommand                                     PublishNewGeometryAssetCommand  { get; set; }
        public ICommand                                     Edit3dAssetNameCommand  { get; set; }
        public ICommand                                     EditSheetSetAssetNameCommand  { get; set; }
        public ICommand                                     ChangeGeometryAssetCommand      { get; set; }
        public ICommand                                     PublishNewSheetAssetCommand     { get; set; }
        public ICommand                                     ChangeSheetAssetCommand         { get; set; }
        public ICommand                                     CancelNewAssetDraftCommand      { get; set; }
        public ICommand                                     RefreshRemoteCommand            { get; set; }
        public ICommand                                     ChangeActive3dView      { get; set; }
        public ICommand                                     ChangeActiveSheetSet    { get; set; }
        public ICommand                                     PanelChangedCommand     { get; set; }

        /// <summary>
        /// Detaches and cancels any attached import first. It then disposes every subscription and
        /// the board request, and unhooks the asset, progress and coordinator handlers.
        /// </summary>
        public void Dispose()
        {
            if (importState != null)
            {
                // DropImport runs before Cancel, so progress raised by cancelling no longer
                // reaches OnImportProgress.
                var state = importState;
                DropImport(state);
                state.Cancel();
            }

            DisposeImportAssetsSubscription();
            // Leaves the import indicator in the connected state after its subscription is gone.
            UpdateImportAssetsSyncStatus(ProjectSyncStatus.Synced);
            DisposeAssetsSubscription();
            DisposeBoardSubscription();
            DisposeObjectDeletedSubscription();
            DisposeProjectAccessSubscription();
            projectsSubscriptionToken?.Dispose();
            updateBoardCancellationSource?.CancelAndDispose();
            updateBoardCancellationSource = null;

            if (GeometryAsset != null)
            {
                GeometryAsset.PropertyChanged -= OnAssetPropertyChanged;
            }

            if (SheetSetAsset != null)
            {
                SheetSetAsset.PropertyChanged -= OnAssetPropertyChanged;
            }

            UnsubscribeProgressEvents();
            orgSubscriptionStatusSubscription?.Dispose();
            if (geometrySelection != null)
            {
                geometrySelection.SelectionChanged -= OnGeometrySelectionChangedFromCoordinator;
            }

            if (sheetSelection != null)
            {
                sheetSelection.SelectionChanged -= OnSheetSelectionChangedFromCoordinator;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Binds a new or already running import to this panel. It returns early for the state
        /// already attached, registers Unbind, listens for progress, aligns ImportProject and
        /// ImportAsset with the state, then replays the last progress or the remembered text.
        /// </summary>
        public void AttachImport(ImportState state)
        {
            state.ThrowIfNull(nameof(state));
            if (importState == state) return;

            importState = state;
            // Unbind lets the import's owner detach this view model; DetachImport ignores the call
            // if another state has replaced this one meanwhile.
            state.Unbind = () => DetachImport(state);
            state.ProgressChanged += OnImportProgress;

            // Assigning ImportProject resets ImportAsset to a blank view model, which is why the
            // asset is compared and rebuilt from the state right after.
            if (importProject == null || !importProject.Equals(state.Project))
            {
                ImportProject = state.Project;
            }

            if (importAsset.ObjectId != state.ModelId)
            {
                ImportAsset = new AssetViewModel(new DomainThreeDModelDynamicAsset
                {
                    ObjectId = state.ModelId,
                    Name     = state.AssetName
                });
            }

            Importing = true;

            if (state.LastProgress != null)
            {
                ApplyImport(state, state.LastProgress);
            }
            else
            {
                // With no remembered text the bar is indeterminate. Example: ProgressText null
                // shows "Starting import." at -1; otherwise the remembered text and value are
                // shown again.
                var text  = state.ProgressText ?? "Starting import.";
                var value = state.ProgressText == null ? -1 : state.ProgressValue;
                ShowImportProgress(text, value);
            }
        }

        /// <summary>
        /// Throws on null; returns early while importing or for a disconnected project.
        /// </summary>
        public void SelectImportProject(DomainProject selected)
        {
            selected.ThrowIfNull(nameof(selected));
            if (Importing || selected.IsDisconnected()) return;

            logger.LogInformation("Import project changed - {Project}.", selected);
            ImportProject = selected;
        }

        /// <summary>
        /// Returns early while importing; a null name is stored as empty.
        /// </summary>
        public void SelectImportAsset(Guid assetId, string name)
        {
            if (Importing) return;

            ImportAsset = new AssetViewModel(new DomainThreeDModelDynamicAsset
            {
                ObjectId = assetId,
                Name     = name ?? string.Empty
            });
        }

        /// <summary>
        /// false cancels the attached import and does not touch Importing; ApplyImport clears it
        /// when ImportCancelled or ImportFailed arrives. true needs a connected project, a chosen
        /// asset and no running import. It then builds a state with its own token source and
        /// attaches it before asking the dispatcher.
        /// </summary>
        public void SetImporting(bool importingRequested)
        {
            if (!importingRequested)
            {
                importState?.Cancel();
                return;
            }

            var project = importProject;
            if (project == null || project.IsDisconnected() || Importing || importAsset.ObjectId == Guid.Empty) return;

            var tokenSource = new CancellationTokenSource();
            var state       = new ImportState(project, importAsset.ObjectId, importAsset.Name, tokenSource);

            logger.LogInformation("Import started - Project {Project}, model {ModelId}.", project, importAsset.ObjectId);
            // Attached before TryStartImport so any progress raised while starting is already
            // handled and remembered.
            AttachImport(state);

            if (!syncDispatcher.TryStartImport(state))
            {
                // On refusal the state is detached, which clears the flag and text, and the
                // message is then shown with no state to remember it.
                DetachImport(state);
                ShowImportProgress("Import is not available for this application.", 0);
            }
        }

        /// <summary>
        /// Drops and cancels any import, then clears the flag, the project (which also resets the
        /// asset and list) and the progress text. ShowImportProgress runs with no attached state,
        /// so nothing is remembered.
        /// </summary>
        internal void ClearImportSelection()
        {
            if (importState != null)
            {
                var state = importState;
                DropImport(state);
                state.Cancel();
            }

            Importing = false;
            ImportProject = null;
            ShowImportProgress(null, 0);
        }

        /// <summary>
        /// Starts the organization update without awaiting it and fixes the panel: signIn when
        /// signed out, and share when the panel was none or signIn. If the asset list is not
        /// syncing, each coordinator whose asset has no name gets a default new draft.
        /// </summary>
        internal void Activate()
        {
            _ = UpdateOrganization();

            if (!noodleViewModel.IsSignedIn)
            {
                SetActivePanel("signIn");
            }
            else if (string.Equals(activePanel, "none", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(activePanel, "signIn", StringComparison.OrdinalIgnoreCase))
            {
                SetActivePanel("share");
            }

            // Syncing only counts for a connected project; for a disconnected one the drafts are
            // created at once.
            var assetsListSyncing = !Project.IsDisconnected() && IsAssetsListSyncing;

            if (geometrySelection != null && !assetsListSyncing && string.IsNullOrEmpty(GeometryAsset.Name))
            {
                geometrySelection.Apply(AssetSelectionIntent.NewDraft(null, AssetSelectionChangeReason.CreateNewDefaultIntent));
            }

            if (sheetSelection != null && !assetsListSyncing && string.IsNullOrEmpty(SheetSetAsset.Name))
            {
                sheetSelection.Apply(AssetSelectionIntent.NewDraft(null, AssetSelectionChangeReason.CreateNewDefaultIntent));
            }
        }

        /// <summary>Attaches split geometry/sheet selection coordinators after view model creation.</summary>
        internal void BindAssetSelection(AssetSelectionCoordinator geometry, AssetSelectionCoordinator sheetSet = null)
        {
            // sheetSet may be null. Sheet operations then do nothing, and EnsureSheetPublishReady
            // returns false unless the backend uses the geometry asset for sheets.
            geometrySelection = geometry.ThrowIfNull(nameof(geometry));
            sheetSelection = sheetSet;
            geometrySelection.SelectionChanged += OnGeometrySelectionChangedFromCoordinator;
            if (sheetSelection != null)
            {
                sheetSelection.SelectionChanged += OnSheetSelectionChangedFromCoordinator;
            }
        }

        internal bool EnsureGeometryPublishReady()
        {
            // False when no geometry coordinator is bound.
            return geometrySelection?.EnsurePublishReady() ?? false;
        }

        internal bool EnsureSheetPublishReady()
        {
            if (!UseZalsavex2Backend)
            {
                return sheetSelection?.EnsurePublishReady() ?? false;
            }

            // Zalsavex 2 uses a single geometry asset for both model and sheet-set publishes.
            return EnsureGeometryPublishReady();
        }

        /// <summary>
        /// Waits for the parent's organization fetch and drops an organization id that is no longer
        /// in the list. When no id is set it picks a default, then rebinds the subscription-status
        /// watch and subscribes to projects if no subscription exists.
        /// </summary>
        internal async Task UpdateOrganization()
        {
            await EnsureOrganizationsLoaded();

            if (OrganizationId.HasValue && OrganizationId.Value != Guid.Empty && !noodleViewModel.Organizations.Any(o => o.OrganizationId == OrganizationId.Value))
            {
                OrganizationId = null;
            }
            if (!OrganizationId.HasValue)
            {
                var defaultOrganizationId = await GetDefaultOrganizationId();
                // Checked again after the await because OrganizationId may have been set, for
                // example by SetOrganizationFromUser, while the default was being fetched.
                if (!OrganizationId.HasValue)
                {
                    OrganizationId = defaultOrganizationId;
                }
            }

            // Runs even when OrganizationId did not change; the setter rebinds only on a change.
            ResubscribeOrganizationStateBindings();

            // OnOrganizationIdChanged already subscribes when the id changes; this covers an
            // unchanged id with no subscription yet, such as after ReleaseOrganizations dropped
            // it.
            if (projectsSubscriptionToken == null)
            {
                SubscribeToOrganizationProjects();
            }
        }

        /// <summary>
        /// A non-default id switches to the comments panel through ActivePanel, bypassing
        /// SetActivePanel's overrides; the default id clears the selection and keeps the panel.
        /// </summary>
        public void SetSelectedCommentId(Guid id = default)
        {
            if (id != default && ActivePanel != "comments")
            {
                ActivePanel = "comments";
            }

            SelectedCommentId = id;
        }

        /// <summary>
        /// Does nothing while a stream or publish runs, unless the panel is "none". Otherwise it
        /// routes to share or signIn and raises ActivePanel even when the id did not change, then
        /// clears the progress bar.
        /// </summary>
        public void ResetToDefaultPanel()
        {
            if (AnyStreamPublishInProgress && !string.Equals(ActivePanel, "none", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var oldPanelId = ActivePanel;
            SetActivePanel(noodleViewModel.IsSignedIn ? "share" : "signIn");

            if (string.Equals(ActivePanel, oldPanelId, StringComparison.OrdinalIgnoreCase))
            {
                OnChanged(nameof(ActivePanel));
            }

            ResetProgressBar();
        }

        /// <summary>
        /// Sets "none" directly, bypassing SetActivePanel's overrides, and raises ActivePanel even
        /// when it was already none.
        /// </summary>
        internal void ShowEmptyPanel()
        {
            var oldPanelId = ActivePanel;
            ActivePanel = "none";

            if (string.Equals(ActivePanel, oldPanelId, StringComparison.OrdinalIgnoreCase))
            {
                OnChanged(nameof(ActivePanel));
            }

            ResetProgressBar();
        }

        /// <summary>
        /// Unsubscribes, forgets every tracked project and resets the service. If the list was not
        /// empty it swaps in an empty collection; because the field is set directly, the
        /// notification is raised by hand.
        /// </summary>
        internal void ResetProjectsService()
        {
            projectsSubscriptionToken?.Dispose();
            projectsSubscriptionToken = null;
            trackedProjectsByOrg.Clear();
            projectsService.Reset();
            if (projects.Count > 0)
            {
                projects = new ObservableCollection<DomainProject>();
                OnChanged(nameof(Projects));
            }
        }

        /// <summary>
        /// Ignores Guid.Empty and the current id. The flags are set before the assignment because
        /// OnOrganizationIdChanged runs inside the setter and must know that the user made the
        /// change; only userOrganizationChange is restored afterwards.
        /// </summary>
        internal void SetOrganizationFromUser(Guid organizationId)
        {
            if (organizationId == Guid.Empty || organizationId == OrganizationId)
            {
                return;
            }

            userOrganizationChange = true;
            ignoreForeignProjectConfig = true;
            try
            {
                OrganizationId = organizationId;
            }
            finally
            {
                userOrganizationChange = false;
            }
        }

        /// <summary>
        /// True only after a user organization change, with a real current organization, for a
        /// project whose OrganizationId differs from it; every other case returns false.
        /// </summary>
        internal bool ShouldIgnoreProjectConfig(DomainProject project)
        {
            if (!ignoreForeignProjectConfig || !organizationId.HasValue || organizationId.Value == Guid.Empty)
            {
                return false;
            }

            if (project.OrganizationId != organizationId)
            {
                return true;
            }

            return !organizationId.HasValue;
        }

        /// <summary>
        /// For each id, releases it in the service and forgets its tracked project. For the current
        /// organization the projects subscription is dropped, and UpdateOrganization or a later
        /// organization change creates a new one.
        /// </summary>
        internal void ReleaseOrganizations(IEnumerable<Guid> organizationIds)
        {
            foreach (var id in organizationIds)
            {
                projectsService.ReleaseOrganization(id);
                trackedProjectsByOrg.Remove(id);
                if (organizationId == id)
                {
                    projectsSubscriptionToken?.Dispose();
                    projectsSubscriptionToken = null;
                }
            }
        }

        /// <summary>
        /// Called after each successful publish so new or renamed assets appear; skipped when no
        /// project is connected.
        /// </summary>
        public void RequestProjectAssetsRefresh()
        {
            if (Project == null || Project.IsDisconnected())
            {
                return;
            }

            projectAssetsService.TryRefreshAsync(Project, RefreshTrigger.AfterPublish);
        }

        /// <summary>
        /// For the IsZalsavex2 backend the title depends on whether a sheet set or a model is
        /// named; older backends use one generic title.
        /// </summary>
        protected string GetEditNameDialogTitle(bool isSheetSet)
        {
            if (UseZalsavex2Backend)
            {
                return isSheetSet ? Resource.NewSheetSetName_Title : Resource.NewModelName_Title;
            }

            return Resource.NewAssetName_Title;
        }

        /// <summary>
        /// Central panel switch: deprecation beats blocked access, and either replaces the
        /// requested id.
        /// </summary>
        internal void SetActivePanel(string panelId)
        {
            if (noodleViewModel.IsDeprecated)
            {
                ActivePanel = "updateRequired";
                return;
            }

            if (IsAccessBlocked())
            {
                ActivePanel = "subscriptionNotValid";
                return;
            }

            ActivePanel = panelId;
        }

        /// <summary>
        /// Marks the connection as lost and clears the after-reconnect flag, then shows a bold
        /// title over a paused line with an indeterminate bar. OnStreamFinished calls it again so
        /// this message replaces the normal stream result.
        /// </summary>
        internal void ShowConnectionLostDuringStreaming()
        {
            isConnectionLostDuringStreaming = true;
            hasPublishedAfterReconnect = false;

            var builder = new NoodleFormattedTextBuilder();
            builder.AddSpan(Resource.StreamingProgress_ConnectionLostTitle, spanTextStyle);
            builder.AddLineBreak();
            builder.AddSpan(Resource.StreamingProgress_ConnectionLostPaused);
            SetProgressFormattedText(builder.Entities);
            SetProgressToInfinite();
        }

        /// <summary>
        /// Clears the bar only if the lost-connection message is still due, meaning no publish has
        /// succeeded since; then it resets both flags.
        /// </summary>
        internal void ClearConnectionLostDuringStreaming()
        {
            if (ShouldShowConnectionLostMessage())
            {
                ResetProgressBar();
            }

            isConnectionLostDuringStreaming = false;
            hasPublishedAfterReconnect = false;
        }

        /// <summary>
        /// Empty hook for derived classes, called by OnOrganizationIdChanged for user-made changes
        /// before the project is reset.
        /// </summary>
        protected virtual void DisconnectStreamingProject()
        {
        }

        /// <summary>
        /// Records which action was blocked and asks for the revitEditModeBlocked panel, which is
        /// still subject to SetActivePanel's overrides.
        /// </summary>
        public void SetEditModeBlocked(bool isPublishing)
        {
            RevitEditModeBlockedAction = isPublishing ? "publish" : "stream";
            SetActivePanel("revitEditModeBlocked");
        }

        /// <summary>
        /// Ignores snapshots for any project other than the import project. Every status updates
        /// the indicator, but ApplyImportAssets uses the list only when it is Synced.
        /// </summary>
        private void OnImportAssetsUpdated(ProjectAssetsSnapshot snapshot)
        {
            if (importProject == null || !snapshot.Project.Equals(importProject))
            {
                return;
            }

            UpdateImportAssetsSyncStatus(snapshot.Status);
            ApplyImportAssets(snapshot);
        }

        /// <summary>
        /// The lookup runs through Task.Run, and errors are logged instead of thrown because the
        /// caller does not await this task.
        /// </summary>
        private async Task ApplyCachedImportAssetsAsync(DomainProject project)
        {
            try
            {
                var snapshot = await Task.Run(() => projectAssetsService.GetCurrent(project)).ConfigureAwait(false);
                if (snapshot == null || snapshot.Status != ProjectSyncStatus.Synced || importProject == null || !importProject.Equals(project))
                {
                    return;
                }

                ApplyImportAssets(snapshot);
            }
            catch (Exception error)
            {
                logger.LogError(error, "There was an error reading cached import assets for project {Project}.", project);
            }
        }

        private void ApplyImportAssets(ProjectAssetsSnapshot snapshot)
        {
            if (importProject == null || !snapshot.Project.Equals(importProject) || snapshot.Status != ProjectSyncStatus.Synced)
            {
                return;
            }

            // Keeps only visible geometry assets with a non-blank name; a hidden asset or one
            // named "  " is dropped.
            var assets = snapshot.Assets.Where(item =>
                !item.IsHidden && item.IsGeometryAsset() && !string.IsNullOrWhiteSpace(item.Name)).ToList();
            ImportAssets = assets;

            // A stale selection (renamed or deleted) clears to the placeholder.
            if (importAsset.ObjectId != Guid.Empty && assets.All(item => item.ObjectId != importAsset.ObjectId))
            {
                ImportAsset = new AssetViewModel();
            }
        }

        /// <summary>
        /// Ignores progress arriving after the import was dropped.
        /// </summary>
        private void OnImportProgress(IProgress progress)
        {
            if (importState == null)
            {
                return;
            }

            ApplyImport(importState, progress);
        }

        private void ApplyImport(ImportState state, IProgress progress)
        {
            // A superseded state no longer controls the panel.
            if (importState != state)
            {
                return;
            }

            // A LoadingModel with Total 0 or less shows an indeterminate start. Otherwise it shows
            // a percentage, e.g. 25 of 200 gives 12.5. Cancelled and failed imports finish at 0,
            // and a finished import completes at 100 only if its token was not cancelled. Any
            // other progress type is ignored.
            switch (progress)
            {
                case LoadingModel loading when loading.Total <= 0:
                    ShowImportProgress("Starting import.", -1);
                    break;
                case LoadingModel loading:
                    ShowImportProgress($"Imported {loading.Imported} of {loading.Total}.", 100.0 * loading.Imported / loading.Total);
                    break;
                case CancellingImport:
                    ShowImportProgress("Stopping import.", -1);
                    break;
                case ImportCancelled:
                    CompleteImport(state, "Import cancelled.", 0);
                    break;
                case ImportFailed failure:
                    CompleteImport(state, string.IsNullOrWhiteSpace(failure.Message) ? "Import failed." : failure.Message, 0);
                    break;
                case ImportFinished when !state.CancellationToken.IsCancellationRequested:
                    CompleteImport(state, "Import complete.", 100);
                    break;
            }
        }

        /// <summary>
        /// Unlike CompleteImport it also clears the text and value, so no final message remains.
        /// </summary>
        private void DetachImport(ImportState state)
        {
            if (importState != state)
            {
                return;
            }

            DropImport(state);
            Importing = false;
            ImportProgressText = null;
            ImportProgressValue = 0;
        }

        /// <summary>
        /// Only the attached state is dropped; a late call for a state that was replaced does
        /// nothing.
        /// </summary>
        private void DropImport(ImportState state)
        {
            if (importState != state)
            {
                return;
            }

            state.ProgressChanged -= OnImportProgress;
            importState = null;
        }

        /// <summary>
        /// Remembers the raw text and value on the attached state so a later AttachImport can
        /// replay them, then shows the formatted text.
        /// </summary>
        private void ShowImportProgress(string text, double value)
        {
            importState?.Remember(text, value);
            ImportProgressText = FormatImportProgress(text);
            ImportProgressValue = value;
        }

        /// <summary>
        /// Shows the final message before dropping the state, so Remember still stores it on the
        /// state.
        /// </summary>
        private void CompleteImport(ImportState state, string text, double value)
        {
            ShowImportProgress(text, value);
            Importing = false;
            DropImport(state);
        }

        private static string FormatImportProgress(string text)
        {
            // Empty text clears the panel.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // One supplementary paragraph holding a bold primary span, the same styles the stream
            // progress text uses; a new array is built per call instead of the shared static
            // entities.
            var span = new TextEntity { Type = TextEntityType.SPAN, Content = text, Properties = new StyleProps { Color = "primary", FontWeight = "bold" } };
            var paragraph = new TextEntity { Type = TextEntityType.PARAGRAPH, Properties = new StyleProps { Color = "supplementary" }, Entities = new List<TextEntity> { span } };
            return AlmetiaTextSerializer.Serialize(new[] { paragraph });
        }

        private void DisposeImportAssetsSubscription()
        {
            importAssetsSubscription?.Dispose();
            importAssetsSubscription = null;
        }

        /// <summary>
        /// Handlers are paired one-to-one with UnsubscribeProgressEvents; an event added here must
        /// also be removed there.
        /// </summary>
        private void SubscribeProgressEvents()
        {
            streamProgressReporter.StreamStarting += OnStreamStarting;
            streamProgressReporter.StreamFinished += OnStreamFinished;
            streamProgressReporter.StreamCanceled += OnStreamCanceled;
            streamProgressReporter.AnnotationExtractionStarted += OnAnnotationExtractionStarted;
            streamProgressReporter.AnnotationExtracted += OnAnnotationExtracted;
            streamProgressReporter.AnnotationExtractionFinished += OnAnnotationExtractionFinished;
            streamProgressReporter.ConversionStarted += OnConversionStarted;
            streamProgressReporter.ObjectToConvertCountUpdated += OnObjectToConvertCountUpdated;
            streamProgressReporter.ObjectConverted += OnObjectConverted;
            streamProgressReporter.ConversionFinished += OnConversionFinished;
            streamProgressReporter.RepresentationsPublishStarted += OnRepresentationsPublishStarted;
            streamProgressReporter.RepresentationsRequesting += OnRepresentationsRequesting;
            streamProgressReporter.RepresentationPublished += OnRepresentationPublished;
            streamProgressReporter.RepresentationsPublishFinished += OnRepresentationsPublishFinished;
            streamProgressReporter.PublishingStarted += OnPublishingStarted;
            streamProgressReporter.ChangesetPublished += OnChangesetPublished;
            streamProgressReporter.PublishingFinished += OnPublishingFinished;
        }

        private void UnsubscribeProgressEvents()
        {
            streamProgressReporter.StreamStarting -= OnStreamStarting;
            streamProgressReporter.StreamFinished -= OnStreamFinished;
            streamProgressReporter.StreamCanceled -= OnStreamCanceled;
            streamProgressReporter.AnnotationExtractionStarted -= OnAnnotationExtractionStarted;
            streamProgressReporter.AnnotationExtracted -= OnAnnotationExtracted;
            streamProgressReporter.AnnotationExtractionFinished -= OnAnnotationExtractionFinished;
            streamProgressReporter.ConversionStarted -= OnConversionStarted;
            streamProgressReporter.ObjectToConvertCountUpdated -= OnObjectToConvertCountUpdated;
            streamProgressReporter.ObjectConverted -= OnObjectConverted;
            streamProgressReporter.ConversionFinished -= OnConversionFinished;
            streamProgressReporter.RepresentationsPublishStarted -= OnRepresentationsPublishStarted;
            streamProgressReporter.RepresentationsRequesting -= OnRepresentationsRequesting;
            streamProgressReporter.RepresentationPublished -= OnRepresentationPublished;
            streamProgressReporter.RepresentationsPublishFinished -= OnRepresentationsPublishFinished;
            streamProgressReporter.PublishingStarted -= OnPublishingStarted;
            streamProgressReporter.ChangesetPublished -= OnChangesetPublished;
            streamProgressReporter.PublishingFinished -= OnPublishingFinished;
        }

        /// <summary>
        /// Maps a step index to a percentage; a total that is not positive becomes 100, and index 0
        /// shows half a step. Example: total 4 gives chunk 25, so index 0 shows 12.5 and index 3
        /// shows 75.
        /// </summary>
        private void ShowPublishProgress(int index, int total)
        {
            if (total <= 0)
            {
                total = 100;
            }
            var chunk = 100.0 / total;
            var progress = index == 0 ? 0.5 * chunk : index * chunk;
            SetProgressBarValue(progress);
        }

        /// <summary>
        /// Picks element or sheet text and count. With a count of at least 1 the text reads
        /// objectIndex of count; otherwise a text without objects is shown. The bar follows
        /// conversionIndex over ConversionsCount, not the object index.
        /// </summary>
        private void ShowConversionProgress(int conversionIndex, int objectIndex, ConversionType conversionType)
        {
            var conversionText = conversionType == ConversionType.Objects
                ? Resource.StreamingProgress_ConvertingElement
                : Resource.StreamingProgress_ConvertingSheet;
            var objectsCount = conversionType == ConversionType.Objects
                ? streamingProgressInfo.ConvertObjectsCount
                : streamingProgressInfo.ConvertSheetsCount;

            conversionText = objectsCount >= 1 ?
                string.Format(conversionText, objectIndex, objectsCount) :
                Resource.StreamingProgress_ConvertingElementNoObjects;
            SetProgressText(conversionText);
            SetProgressBarValue(conversionIndex, streamingProgressInfo.ConversionsCount);
        }

        private void ShowAnnotationExtractionProgress(int viewIndex, int viewsCount)
        {
            var streamingText = string.Format(Resource.StreamingProgress_ExtractingAnnotations, viewIndex, viewsCount);
            SetProgressText(streamingText);
            SetProgressBarValue(viewIndex, viewsCount);
        }

        /// <summary>
        /// Null clears the text; otherwise the text is written into the shared static span, which
        /// is wrapped in the help paragraph and serialized.
        /// </summary>
        private void SetProgressText(string text)
        {
            if (text == null)
            {
                SetProgressTextRaw(null);
                return;
            }
            spanTextEntity.Content = text;
            SetProgressFormattedText(spanText);
        }

        /// <summary>
        /// Replaces the children of the static help paragraph with the given entities and
        /// serializes the one-paragraph array; ??= covers a paragraph that has no child list yet.
        /// </summary>
        private void SetProgressFormattedText(IEnumerable<TextEntity> entities)
        {
            helpTextEntity.Entities ??= new List<TextEntity>();
            helpTextEntity.Entities.Clear();
            helpTextEntity.Entities.AddRange(entities);
            var text = AlmetiaTextSerializer.Serialize(helpText);
            SetProgressTextRaw(text);
        }

        private void SetProgressTextRaw(string text)
        {
            ProgressBarText = text;
        }

        /// <summary>
        /// Integer percentage, so the result is truncated: 2 of 3 gives 66. An index that is not
        /// positive gives 0, and a total that is not positive becomes 100.
        /// </summary>
        private void SetProgressBarValue(int objectIndex, int totalObjects)
        {
            if (totalObjects <= 0)
            {
                totalObjects = 100;
            }
            var percentage = objectIndex <= 0 ? 0 : 100 * objectIndex / totalObjects;

            SetProgressBarValue(percentage);
        }

        private void SetProgressBarValue(double value)
        {
            ProgressBarValue = value;
        }

        /// <summary>
        /// Also clears StreamResultStatus; resetText false keeps the current text.
        /// </summary>
        private void ResetProgressBar(bool resetText = true)
        {
            if (resetText)
            {
                SetProgressText(null);
            }

            StreamResultStatus = StreamResultStatus.None;
            SetProgressToZero();
        }

        private void SetProgressToInfinite()
        {
            SetProgressBarValue(-1);
        }

        private void SetProgressToZero()
        {
            SetProgressBarValue(0);
        }

        private void SetProgressToMax()
        {
            SetProgressBarValue(100);
        }

        /// <summary>
        /// Rebinds the access status, saves the organization to user settings, then clears the
        /// project with the tracking removal suppressed, calling DisconnectStreamingProject first
        /// for user-made changes. After seeding drafts when needed, it subscribes to the new
        /// organization's projects.
        /// </summary>
        private void OnOrganizationIdChanged()
        {
            logger.LogInformation("Organization changed - {OrganizationId}.", organizationId);
            ResubscribeOrganizationStateBindings();

            userSettingsManager.UpdateOrganizationId(organizationId);

            var prevProjectId = ProjectId;
            suppressProjectSelectionMapClear = true;
            try
            {
                if (userOrganizationChange)
                {
                    DisconnectStreamingProject();
                }

                ProjectId = 0;
            }
            finally
            {
                suppressProjectSelectionMapClear = false;
            }

            // prevProjectId is 0 both with no project and with the None entry. When Project was
            // already null, assigning null is no change and the setter's own draft seeding does
            // not happen, so it is done here.
            if (prevProjectId == 0)
            {
                geometrySelection?.SetAssetsSyncStatus(ProjectSyncStatus.Synced);
                sheetSelection?.SetAssetsSyncStatus(ProjectSyncStatus.Synced);
                geometrySelection?.Apply(AssetSelectionIntent.NewDraft(null, AssetSelectionChangeReason.UserSelection));
                sheetSelection?.Apply(AssetSelectionIntent.NewDraft(null, AssetSelectionChangeReason.UserSelection));
            }

            SubscribeToOrganizationProjects();
        }

        /// <summary>
        /// Disposes the old watch first. A parent-level block shows the no-organization panel and
        /// skips watching. With a real organization it subscribes to that organization's
        /// subscription status and applies the current value at once; with none it hides the
        /// blocked view.
        /// </summary>
        private void ResubscribeOrganizationStateBindings()
        {
            orgSubscriptionStatusSubscription?.Dispose();
            orgSubscriptionStatusSubscription = null;

            if (noodleViewModel.IsAccessBlocked)
            {
                ShowNoOrganizationAccessBlocked();
                return;
            }

            if (organizationId is { } orgId && orgId != Guid.Empty)
            {
                var orgState = orgStates.Get(orgId);
                orgSubscriptionStatusSubscription = orgState.Subscribe(
                    o => o.SubscriptionStatus,
                    ApplySubscriptionStatus);

                ApplySubscriptionStatus(orgState.Current.SubscriptionStatus);
                return;
            }

            AccessBlockedViewModel?.Hide();
        }

        /// <summary>
        /// Takes and immediately releases the parent's fetch semaphore, so it returns only once any
        /// running organizations fetch has released it.
        /// </summary>
        private async Task EnsureOrganizationsLoaded()
        {
            await noodleViewModel.OrganizationsFetchSemaphore.WaitAsync(noodleViewModel.CancellationToken);
            noodleViewModel.OrganizationsFetchSemaphore.Release();
        }

        /// <summary>
        /// Prefers the organization saved in remote user settings if it is still in the list, then
        /// the first listed organization, else null.
        /// </summary>
        private async Task<Guid?> GetDefaultOrganizationId()
        {
            await EnsureOrganizationsLoaded();
            Guid? remoteUserOrgId = await userSettingsManager.FetchLatestOrganizationIdAsync(noodleViewModel.CancellationToken);
            if (remoteUserOrgId.HasValue && noodleViewModel.Organizations.Any(o => o.OrganizationId == remoteUserOrgId))
            {
                logger.LogDebug("Organization {Organization} is read from user settings", remoteUserOrgId);
                return remoteUserOrgId;
            }
            return noodleViewModel.Organizations.FirstOrDefault()?.OrganizationId;
        }

        /// <summary>
        /// False when there is no selection or when the selected id is not in the current
        /// SheetSetAssets list.
        /// </summary>
        internal bool IsSelectedSheetSetLegacy()
        {
            if (SheetSetAsset.ObjectId == Guid.Empty)
            {
                return false;
            }

            var asset = SheetSetAssets.FirstOrDefault(a => a.ObjectId == SheetSetAsset.ObjectId);
            if (asset == null)
            {
                return false;
            }

            return asset.IsLegacySheetSetAsset();
        }

        /// <summary>
        /// Selection is allowed only when nothing is streaming or publishing and the list has
        /// entries. Lists from older backends always contain the None entry, so once one has
        /// arrived only the busy flags matter for them.
        /// </summary>
        private void RefreshAllowSelection()
        {
            AllowSelection = !Streaming && !Publishing && !streamingProgressInfo.PublishingSheets &&
                             Projects.Count > 0;
        }

        /// <summary>
        /// Any status other than Valid fills the blocked view with the status, app name and
        /// endpoint and routes to subscriptionNotValid. Valid hides the view and switches to share
        /// only when the blocked panel was showing.
        /// </summary>
        private void ApplySubscriptionStatus(SubscriptionStatus status)
        {
            if (status != SubscriptionStatus.Valid)
            {
                AccessBlockedViewModel?.InvalidSubscription(
                    status,
                    noodleViewModel.DesignAppName,
                    coreOptionsMonitor.CurrentValue.HiveEndpoint);
                SetActivePanel("subscriptionNotValid");
            }
            else
            {
                AccessBlockedViewModel?.Hide();
                if (string.Equals(ActivePanel, "subscriptionNotValid", StringComparison.OrdinalIgnoreCase))
                {
                    SetActivePanel("share");
                }
            }
        }

        internal void ShowNoOrganizationAccessBlocked()
        {
            if (AccessBlockedViewModel != null)
            {
                // The parent fills the blocked view only if it exists; the panel switch happens
                // either way.
                noodleViewModel.ShowNoOrganizationAccessBlocked(AccessBlockedViewModel);
            }

            SetActivePanel("subscriptionNotValid");
        }

        internal void OpenModelInZalsavex(DomainProject selectedProject, Guid assetId)
        {
            // The link comes from GetZalsavexLink and is opened through ProcessUtilities.
            logger.LogInformation("Open in Zalsavex - Project {Project}, model {AssetId}.", selectedProject, assetId);
            var link = GetZalsavexLink(selectedProject, assetId);
            ProcessUtilities.StartProcess(link);
        }

        /// <summary>
        /// Blocked if the parent says so or the stored subscription status of the current real
        /// organization is not Valid; with no organization only the parent flag counts.
        /// </summary>
        private bool IsAccessBlocked()
        {
            return noodleViewModel.IsAccessBlocked ||
                   ( organizationId.HasValue && organizationId.Value != Guid.Empty &&
                     orgStates.Get(organizationId.Value).Current.SubscriptionStatus != SubscriptionStatus.Valid );        
        }

        private string GetZalsavexLink(DomainProject selectedProject, Guid assetId)
        {
            var baseUrl = coreOptionsMonitor.CurrentValue.HiveEndpoint;
            if (selectedProject == null || selectedProject.IsDisconnected())
            {
                // No connected project opens the service root; Zalsavex 2 links use the project Guid
                // and model id, older links the numeric project id.
                return baseUrl;
            }

            if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
            {
                // Shape: {endpoint}/organization/{org}/project/{project Guid}/model/{asset}; a
                // null OrganizationId interpolates as an empty segment.
                return $"{baseUrl}/organization/{OrganizationId}/project/{selectedProject.ProjectGuid}/model/{assetId}";
            }

            return $"{baseUrl}/organization/{OrganizationId}/project/{selectedProject.ProjectId}";
        }

        /// <summary>
        /// Drops the previous subscription even when the new organization is empty. It hides the
        /// no-projects message until the first snapshot reports on the list.
        /// </summary>
        private void SubscribeToOrganizationProjects()
        {
            projectsSubscriptionToken?.Dispose();
            projectsSubscriptionToken = null;

            if (!OrganizationId.HasValue || OrganizationId.Value == Guid.Empty)
            {
                return;
            }

            IsShowNoProjectsMessage = false;
            projectsSubscriptionToken = projectsService.Subscribe(OrganizationId.Value, OnProjectsListUpdated);
        }

        /// <summary>
        /// Needs a real organization; the refreshed list arrives through OnProjectsListUpdated.
        /// </summary>
        private void RefreshProjects()
        {
            if (!OrganizationId.HasValue || OrganizationId.Value == Guid.Empty)
            {
                return;
            }

            projectsService.TryRefreshAsync(OrganizationId.Value);
        }

        private void UpdateAssets()
        {
            if (Project.IsDisconnected())
            {
                return;
            }

            if (Project != null)
            {
                projectAssetsService.TryRefreshAsync(Project);
            }
        }

        /// <summary>
        /// Marks the list Syncing before subscribing, so IsAssetsListSyncing stays true until a
        /// snapshot with another status arrives; then requests a refresh tagged ProjectSelected.
        /// </summary>
        private void SubscribeToProjectAssets(DomainProject domainProject)
        {
            assetsListSyncStatus = ProjectSyncStatus.Syncing;
            assetsSubscriptionToken = projectAssetsService.Subscribe(domainProject, OnProjectAssetsUpdated);
            projectAssetsService.TryRefreshAsync(domainProject, RefreshTrigger.ProjectSelected);
        }

        /// <summary>
        /// Resets the assets indicator to connected, so a list with no subscription never shows as
        /// syncing or failed.
        /// </summary>
        private void DisposeAssetsSubscription()
        {
            assetsSubscriptionToken?.Dispose();
            assetsSubscriptionToken = null;
            assetsSyncStatusInfo.Connected(noodleViewModel.EnvMode);
        }

        /// <summary>
        /// Cancels any earlier run, then for a connected project shows connecting and lists boards
        /// with the parent's retry policy and a 30-second timeout. The token is linked to both this
        /// run and the parent. Cancellation is swallowed; an error whose message contains 401 is
        /// not caught here and ends up in the returned task.
        /// </summary>
        private async Task UpdateBoards()
        {
            updateBoardCancellationSource?.CancelAndDispose();
            updateBoardCancellationSource = new CancellationTokenSource();
            var updateBoardCancellationToken = updateBoardCancellationSource.Token;

            // The token source is replaced before this check, so switching to a disconnected
            // project still cancels a fetch started for the previous one.
            if (Project.IsDisconnected())
            {
                Boards = Enumerable.Empty<DomainBoard>();
                return;
            }

            try
            {
                CancellationToken cancellationToken;

                syncStatusInfo.Connecting(noodleViewModel.EnvMode);

                using (var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(updateBoardCancellationToken, noodleViewModel.CancellationToken))
                {
                    cancellationToken = linkedSource.Token;

                    var boardsList = await TaskUtilities.RunWithRetriesAndTimeout(noodleViewModel.RetryPolicy, TimeSpan.FromSeconds(30), async token =>
                                                                      {
                                                                          var loadedBoards = await transport.ListBoards(Project, token);
                                                                          return loadedBoards?.ToList();
                                                                      }, cancellationToken, logger);

                    syncStatusInfo.Connected(noodleViewModel.EnvMode);
                    // A null result from the transport empties Boards.
                    if (boardsList == null)
                    {
                        Boards = Enumerable.Empty<DomainBoard>();
                        return;
                    }

                    lock (updateBoardLock)
                    {
                        Boards = boardsList;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception error) when (!error.Message.Contains($"{HttpStatusCode.Unauthorized:D}"))
            {
                syncStatusInfo.Disconnected(noodleViewModel.EnvMode);
                logger.LogError(error, "There was an error updating the board list.");
            }
        }

        private void SubscribeToProjectBoardUpdates(DomainProject domainProject)
        {
            boardSubscriptionToken = notifications.SubscribeToProjectBoardUpdates(domainProject, OnBoardUpdated);
        }

        private void DisposeBoardSubscription()
        {
            boardSubscriptionToken?.Dispose();
            boardSubscriptionToken = null;
        }

        private void SubscribeToProjectObjectDeleted(DomainProject domainProject)
        {
            objectDeletedSubscriptionToken = notifications.SubscribeToProjectObjectDeleted(domainProject, OnObjectDeleted);
        }

        private void DisposeObjectDeletedSubscription()
        {
            objectDeletedSubscriptionToken?.Dispose();
            objectDeletedSubscriptionToken = null;
        }

        /// <summary>
        /// No callback is passed; only the token is kept so the subscription can be ended.
        /// </summary>
        private void SubscribeToProjectAccessChanges(DomainProject domainProject)
        {
            projectAccessSubscriptionToken = notifications.SubscribeToProjectAccessChanges(domainProject);
        }

        private void DisposeProjectAccessSubscription()
        {
            projectAccessSubscriptionToken?.Dispose();
            projectAccessSubscriptionToken = null;
        }

        /// <summary>
        /// Snapshots for other projects are ignored. The status goes to both coordinators and the
        /// indicator first; a Syncing snapshot stops there. Synced reconciles and stores the lists
        /// and then calls OnAssetsListReady, while Failed calls OnAssetsListSyncFailed.
        /// </summary>
        private void OnProjectAssetsUpdated(ProjectAssetsSnapshot snapshot)
        {
            if (Project == null || !snapshot.Project.Equals(Project))
            {
                return;
            }

            assetsListSyncStatus = snapshot.Status;
            geometrySelection?.SetAssetsSyncStatus(snapshot.Status);
            sheetSelection?.SetAssetsSyncStatus(snapshot.Status);
            UpdateAssetsSyncStatus(snapshot.Status);
            RefreshAllowSelection();

            if (snapshot.Status == ProjectSyncStatus.Syncing)
            {
                return;
            }

            if (snapshot.Status == ProjectSyncStatus.Synced)
            {
                logger.LogInformation("Assets updated for project {Project} via ProjectAssetsService, processing...", snapshot.Project);
                ProcessAssets(snapshot.Assets);
                OnAssetsListReady();
            }
            else if (snapshot.Status == ProjectSyncStatus.Failed)
            {
                OnAssetsListSyncFailed();
            }
        }

        /// <summary>
        /// Reads the status last stored by SubscribeToProjectAssets or OnProjectAssetsUpdated.
        /// </summary>
        protected bool IsAssetsListSyncing => assetsListSyncStatus == ProjectSyncStatus.Syncing;

        /// <summary>
        /// Empty hook for derived classes, called after a synced asset list has been processed.
        /// </summary>
        protected virtual void OnAssetsListReady()
        {
        }

        /// <summary>
        /// Empty hook for derived classes, called when an asset snapshot reports Failed.
        /// </summary>
        protected virtual void OnAssetsListSyncFailed()
        {
        }

        private void UpdateAssetsSyncStatus(ProjectSyncStatus status)
        {
            ApplySyncStatus(assetsSyncStatusInfo, status);
        }

        private void UpdateImportAssetsSyncStatus(ProjectSyncStatus status)
        {
            ApplySyncStatus(importAssetsSyncStatusInfo, status);
        }

        /// <summary>
        /// Maps the list status to an indicator state; any other value leaves the indicator as it
        /// is.
        /// </summary>
        private void ApplySyncStatus(SyncStatusInfo statusInfo, ProjectSyncStatus status)
        {
            switch (status)
            {
                case ProjectSyncStatus.Syncing:
                    statusInfo.Connecting(noodleViewModel.EnvMode);
                    break;
                case ProjectSyncStatus.Synced:
                    statusInfo.Connected(noodleViewModel.EnvMode);
                    break;
                case ProjectSyncStatus.Failed:
                    statusInfo.Disconnected(noodleViewModel.EnvMode);
                    break;
            }
        }

        /// <summary>
        /// Both results are lazy queries; each ToList in ProcessAssets and UpdateAssetCollections
        /// enumerates the source again.
        /// </summary>
        private static (IEnumerable<DomainThreeDModelDynamicAsset> Geometry, IEnumerable<DomainThreeDModelDynamicAsset> SheetSet) FilterAssets(
            IEnumerable<DomainThreeDModelDynamicAsset> assets)
        {
            var geometryAssets = assets.Where(a => !a.IsHidden && a.IsGeometryAsset() && !string.IsNullOrWhiteSpace(a.Name));
            var sheetSetAssets = assets.Where(a => !a.IsHidden && a.IsSheetSetAsset() && !string.IsNullOrWhiteSpace(a.Name));
            return (geometryAssets, sheetSetAssets);
        }

        private void UpdateAssetCollections((IEnumerable<DomainThreeDModelDynamicAsset> Geometry, IEnumerable<DomainThreeDModelDynamicAsset> SheetSet) filteredAssets)
        {
            GeometryAssets = filteredAssets.Geometry.ToList();
            SheetSetAssets = filteredAssets.SheetSet.ToList();
        }

        /// <summary>
        /// Also checks for a null coordinator, since the command's CanExecute checks only the
        /// parameter.
        /// </summary>
        private void ApplyGeometrySelectionIntent(ChangeAssetCommandParameter parameter)
        {
            if (parameter == null || geometrySelection == null)
            {
                return;
            }

            if (parameter.Id == Guid.Empty)
            {
                geometrySelection.Apply(AssetSelectionIntent.NewDraft(parameter.Name, AssetSelectionChangeReason.UserSelection));
                return;
            }

            geometrySelection.Apply(AssetSelectionIntent.SelectExisting(parameter.Id, parameter.Name));
        }

        /// <summary>
        /// The sheet counterpart; it does nothing when no sheet coordinator was bound.
        /// </summary>
        private void ApplySheetSelectionIntent(ChangeAssetCommandParameter parameter)
        {
            if (parameter == null || sheetSelection == null)
            {
                return;
            }

            if (parameter.Id == Guid.Empty)
            {
                sheetSelection.Apply(AssetSelectionIntent.NewDraft(parameter.Name, AssetSelectionChangeReason.UserSelection));
                return;
            }

            sheetSelection.Apply(AssetSelectionIntent.SelectExisting(parameter.Id, parameter.Name));
        }

        /// <summary>
        /// The coordinator owns the selection: each snapshot replaces the view model with a fresh
        /// one that the setter rehooks, and typing on it flows back as a UserTyping intent.
        /// </summary>
        private void OnGeometrySelectionChangedFromCoordinator(object sender, AssetSelectionSnapshot snapshot)
        {
            IsNewGeometryAssetInProgress = snapshot.IsNewDraftInProgress;
            GeometryAsset = new AssetViewModel(new DomainThreeDModelDynamicAsset
            {
                ObjectId = snapshot.Id,
                Name = snapshot.Name,
            });
        }

        private void OnSheetSelectionChangedFromCoordinator(object sender, AssetSelectionSnapshot snapshot)
        {
            IsNewSheetAssetInProgress = snapshot.IsNewDraftInProgress;
            SheetSetAsset = new AssetViewModel(new DomainThreeDModelDynamicAsset
            {
                ObjectId = snapshot.Id,
                Name = snapshot.Name,
            });
        }

        /// <summary>
        /// Clears the draft with reason UserCleared and an empty id; the coordinator's snapshot
        /// then updates the asset view model.
        /// </summary>
        private void CancelNewAssetDraft(string assetType)
        {
            if (assetType == "3D")
            {
                geometrySelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.UserCleared, Guid.Empty));
            }
            else if (assetType == "Sheet")
            {
                sheetSelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.UserCleared, Guid.Empty));
            }
        }

        /// <summary>
        /// Reconciles the coordinators before storing the new lists, and logs errors instead of
        /// throwing so a bad list does not break the snapshot callback.
        /// </summary>
        private void ProcessAssets(IEnumerable<DomainThreeDModelDynamicAsset> assets)
        {
            try
            {
                var filtered = FilterAssets(assets);
                geometrySelection?.ReconcileWithBackendAssets(filtered.Geometry.ToList(), DocumentId);
                sheetSelection?.ReconcileWithBackendAssets(filtered.SheetSet.ToList(), DocumentId);
                UpdateAssetCollections(filtered);
            }
            catch (Exception error)
            {
                logger.LogError(error, "There was an error processing the assets list.");
            }
        }

        /// <summary>
        /// Returns the instance in Projects that equals selected, so the picker binds to its own
        /// item; null, disconnected or unlisted projects come back unchanged.
        /// </summary>
        protected DomainProject ResolveProjectFromList(DomainProject selected)
        {
            if (selected == null || selected.IsDisconnected())
            {
                return selected;
            }

            var fromList = Projects.FirstOrDefault(p => p.Equals(selected));
            return fromList ?? selected;
        }

        private static IEnumerable<DomainProject> EnsureNoneProjectOption(IEnumerable<DomainProject> projects)
        {
            // Older backends get a leading "None" entry with id 0 unless the list already has one;
            // Zalsavex 2 lists get none.
            if (projects.Any(p => p.ProjectId == 0))
            {
                return projects;
            }

            var noneProject = new DomainProject { ProjectId = 0, ProjectName = NoneProjectName };
            // Example: [A, B] becomes [None (id 0), A, B].
            return projects.Prepend(noneProject);
        }

        /// <summary>
        /// True from a lost connection until the first successful publish after it.
        /// </summary>
        private bool ShouldShowConnectionLostMessage()
        {
            return isConnectionLostDuringStreaming && !hasPublishedAfterReconnect;
        }

        /// <summary>
        /// Resets counters, the after-reconnect flag and the result, then shows the starting text
        /// with an indeterminate bar. Sheet-set streams set PublishingSheets, which also blocks
        /// selection.
        /// </summary>
        private void OnStreamStarting(object sender, EventArgs<ConversionType> e)
        {
            streamingProgressInfo.Reset();
            hasPublishedAfterReconnect = false;
            StreamResultStatus = StreamResultStatus.None;
            SetProgressText(Resource.StreamingProgress_StreamStarting);
            SetProgressToInfinite();
            if (e.Value == ConversionType.SheetSet)
            {
                PublishingSheets = true;
            }
        }

        /// <summary>
        /// Three outcomes. A lost connection with no later publish shows that message again. A
        /// cancel that published nothing clears the bar. Otherwise the progress info builds the
        /// final message and status from the asset name for this stream type and the project name.
        /// PublishingSheets is cleared last for sheet streams.
        /// </summary>
        private void OnStreamFinished(object sender, EventArgs<ConversionType> e)
        {
            if (ShouldShowConnectionLostMessage())
            {
                ShowConnectionLostDuringStreaming();
            }
            else if (streamingProgressInfo.Canceled && !hasPublishedAfterReconnect && !streamingProgressInfo.PublishedObjects && !streamingProgressInfo.PublishedSheets)
            {
                ResetProgressBar(true);
            }
            else
            {
                var assetName = e.Value == ConversionType.SheetSet ? SheetSetAsset.Name : GeometryAsset.Name;
                var streamResult = streamingProgressInfo.CreateStreamResult(assetName, ProjectName);
                SetProgressFormattedText(streamResult.Message);
                StreamResultStatus = streamResult.Status;
            }

            if (e.Value == ConversionType.SheetSet)
            {
                PublishingSheets = false;
            }
        }

        /// <summary>
        /// Only records the cancel; OnStreamFinished decides what to show.
        /// </summary>
        private void OnStreamCanceled(object sender, EventArgs<ConversionType> e)
        {
            streamingProgressInfo.Canceled = true;
            if (e.Value == ConversionType.SheetSet)
            {
                PublishingSheets = false;
            }
        }

        /// <summary>
        /// The start shows 0 of n views, each extracted view shows its index, and the finish shows
        /// n of n, which is 100 percent.
        /// </summary>
        private void OnAnnotationExtractionStarted(object sender, AnnotationExtractionStartedEventArgs e)
        {
            ShowAnnotationExtractionProgress(0, e.ViewsCount);
        }

        private void OnAnnotationExtracted(object sender, AnnotationExtractedEventArgs e)
        {
            ShowAnnotationExtractionProgress(e.Index, e.ViewsCount);
        }

        private void OnAnnotationExtractionFinished(object sender, AnnotationExtractionFinishedEventArgs e)
        {
            ShowAnnotationExtractionProgress(e.ViewsCount, e.ViewsCount);
        }

        /// <summary>
        /// Stores the counts for the type being converted, then shows conversion 1, object 1.
        /// Example: with 3 conversions the bar shows 100 * 1 / 3 = 33.
        /// </summary>
        private void OnConversionStarted(object sender, ConversionStartedEventArgs e)
        {
            streamingProgressInfo.ConversionsCount = e.ConversionsQuantity;
            switch (e.ConversionType)
            {
                case ConversionType.Objects:
                    streamingProgressInfo.ConvertObjectsCount = e.ObjectQuantity;
                    break;
                case ConversionType.SheetSet:
                    streamingProgressInfo.ConvertSheetsCount = e.ObjectQuantity;
                    break;
            }

            ShowConversionProgress(1, 1, e.ConversionType);
        }

        /// <summary>
        /// Counts can change during a conversion, so they are stored again before the text and bar
        /// are redrawn.
        /// </summary>
        private void OnObjectToConvertCountUpdated(object sender, ObjectsToConvertUpdatedEventArgs e)
        {
            streamingProgressInfo.ConversionsCount = e.NewConversionsQuantity;

            if (e.ConversionType == ConversionType.Objects)
            {
                streamingProgressInfo.ConvertObjectsCount = e.NewObjectsQuantity;
            }
            else
            {
                streamingProgressInfo.ConvertSheetsCount = e.NewObjectsQuantity;
            }

            ShowConversionProgress(e.Index, e.ObjectIndex, e.ConversionType);
        }

        private void OnObjectConverted(object sender, ObjectConvertedEventArgs e)
        {
            ShowConversionProgress(e.ConversionIndex, e.Index, e.ConversionType);
        }

        /// <summary>
        /// The bar goes to 100; object errors and warnings, or sheet errors, are kept for the final
        /// message.
        /// </summary>
        private void OnConversionFinished(object sender, ConversionFinishedEventArgs e)
        {
            SetProgressToMax();

            switch (e.ConversionType)
            {
                case ConversionType.Objects:
                    streamingProgressInfo.FailedToConvertCount = e.Errors;
                    streamingProgressInfo.WarningConversionCount = e.Warnings;
                    break;
                case ConversionType.SheetSet:
                    streamingProgressInfo.FailedToConvertSheetsCount = e.Errors;
                    break;
            }
        }

        /// <summary>
        /// Stores the count for later events and shows step 1. Example: Quantity 10 shows 10
        /// percent.
        /// </summary>
        private void OnRepresentationsPublishStarted(object sender, ReprsPublishStartedEventArgs e)
        {
            streamingProgressInfo.RepresentationsCount = e.Quantity;
            SetProgressText(string.Format(Resource.StreamingProgress_PublishingRepresentations, 1, e.Quantity));
            ShowPublishProgress(1, e.Quantity);
        }

        private void OnRepresentationsRequesting(object sender, ReprsRequestingEventArgs e)
        {
            SetProgressText(string.Format(Resource.StreamingProgress_PublishingRepresentations, 1, e.Quantity));
        }

        /// <summary>
        /// Error results count as failed sheet publishes. The event index is zero-based and shown
        /// one-based: Index 4 of 10 shows 5 of 10 at 50 percent.
        /// </summary>
        private void OnRepresentationPublished(object sender, ReprPublishedEventArgs e)
        {
            if (e.ConversionStatus == ConversionStatus.Error)
            {
                streamingProgressInfo.FailedToPublishSheetsCount++;
            }

            var index = e.Index + 1;
            SetProgressText(string.Format(Resource.StreamingProgress_PublishingRepresentations, index, streamingProgressInfo.RepresentationsCount));
            ShowPublishProgress(index, streamingProgressInfo.RepresentationsCount);
        }

        private void OnRepresentationsPublishFinished(object sender, ReprsPublishFinishedEventArgs e)
        {
            if (e.ConversionStatus == ConversionStatus.Success)
            {
                streamingProgressInfo.PublishedRepresentations = true;
            }

            SetProgressToMax();
        }

        /// <summary>
        /// Stores the count for this type and shows step 1. With a quantity below 1 it uses the
        /// text without objects, and the total becomes 100, so the bar shows 1 percent.
        /// </summary>
        private void OnPublishingStarted(object sender, PublishStartedEventArgs e)
        {
            var publishingText = string.Empty;

            switch (e.ConversionType)
            {
                case ConversionType.Objects:
                    publishingText = Resource.StreamingProgress_PublishingElements;
                    streamingProgressInfo.PublishObjectsCount = e.ObjectQuantity;
                    break;
                case ConversionType.SheetSet:
                    publishingText = Resource.StreamingProgress_PublishingSheets;
                    streamingProgressInfo.PublishSheetsCount = e.ObjectQuantity;
                    break;
            }

            publishingText = e.ObjectQuantity >= 1 ?
                string.Format(publishingText, 1, e.ObjectQuantity) :
                Resource.StreamingProgress_PublishingElementsNoObjects;
            SetProgressText(publishingText);

            ShowPublishProgress(1, e.ObjectQuantity);
        }

        /// <summary>
        /// Uses the counts stored by OnPublishingStarted; an unknown type falls back to the object
        /// count with empty text. Example: Count 3 of 12 shows 25 percent.
        /// </summary>
        private void OnChangesetPublished(object sender, ChangesetPublishedEventArgs e)
        {
            var publishingText = string.Empty;
            int objectsCount;

            switch (e.ConversionType)
            {
                case ConversionType.Objects:
                    publishingText = Resource.StreamingProgress_PublishingElements;
                    objectsCount = streamingProgressInfo.PublishObjectsCount;
                    break;
                case ConversionType.SheetSet:
                    publishingText = Resource.StreamingProgress_PublishingSheets;
                    objectsCount = streamingProgressInfo.PublishSheetsCount;
                    break;
                default:
                    objectsCount = streamingProgressInfo.PublishObjectsCount;
                    break;
            }

            publishingText = string.Format(publishingText, e.Count, objectsCount);

            SetProgressText(publishingText);
            ShowPublishProgress(e.Count, objectsCount);
        }

        /// <summary>
        /// An error after a lost connection is ignored, so the lost-connection message stays.
        /// Success clears the error flag, records a publish after reconnect, marks the type as
        /// published and requests an asset refresh. The bar ends at 100 either way.
        /// </summary>
        private void OnPublishingFinished(object sender, PublishFinishedEventArgs e)
        {
            if (isConnectionLostDuringStreaming && e.ConversionStatus == ConversionStatus.Error)
            {
                return;
            }

            switch (e.ConversionStatus)
            {
                case ConversionStatus.Success:
                    streamingProgressInfo.Error = false;
                    if (isConnectionLostDuringStreaming)
                    {
                        hasPublishedAfterReconnect = true;
                    }
                    switch (e.ConversionType)
                    {
                        case ConversionType.Objects:
                            streamingProgressInfo.PublishedObjects = true;
                            RequestProjectAssetsRefresh();
                            break;
                        case ConversionType.SheetSet:
                            streamingProgressInfo.PublishedSheets = true;
                            RequestProjectAssetsRefresh();
                            break;
                    }
                    break;
                case ConversionStatus.Error:
                    streamingProgressInfo.Error = true;
                    break;
            }

            SetProgressToMax();
        }

        /// <summary>
        /// Any board change reloads the whole board list.
        /// </summary>
        private void OnBoardUpdated(DomainObject boardObject)
        {
            logger.LogInformation("Boards list was updated, updating...");
            UpdateBoards();
        }

        /// <summary>
        /// Matches the deleted id against the current selections by type code. Code 11u is checked
        /// against both the geometry and sheet-set selections, 14u against the sheet set only, and
        /// 6u reloads boards if the id is in Boards. A match is announced through Messenger and
        /// passed to the coordinator as RemoteDelete.
        /// </summary>
        private void OnObjectDeleted(DomainDeletedObject deletedObject)
        {
            logger.LogDebug("OnObjectDeleted was called.");

            if (deletedObject.DeletedObjectType == 11u)
            {
                if (GeometryAsset.ObjectId == deletedObject.ObjectId)
                {
                    logger.LogWarning("A currently selected geometry asset {AssetId} was deleted (Streaming = {IsStreaming}, Publishing = {IsPublishing}).", deletedObject.ObjectId, Streaming, Publishing);
                    Messenger.Send(new GeometryAssetDeletedMessage(GeometryAsset.Name, deletedObject.ObjectId));
                    geometrySelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.RemoteDelete, deletedObject.ObjectId));
                }

                if (SheetSetAsset.ObjectId == deletedObject.ObjectId)
                {
                    logger.LogWarning("A currently selected sheet set asset {AssetId} was deleted (PublishingSheets = {IsPublishingSheets}).", deletedObject.ObjectId, PublishingSheets);
                    Messenger.Send(new SheetSetAssetDeletedMessage(SheetSetAsset.Name, deletedObject.ObjectId));
                    sheetSelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.RemoteDelete, deletedObject.ObjectId));
                }
            }
            else if (deletedObject.DeletedObjectType == 14u)
            {
                if (SheetSetAsset.ObjectId == deletedObject.ObjectId)
                {
                    logger.LogWarning("A currently selected sheet set asset {AssetId} was deleted (PublishingSheets = {IsPublishingSheets}).", deletedObject.ObjectId, PublishingSheets);
                    Messenger.Send(new SheetSetAssetDeletedMessage(SheetSetAsset.Name, deletedObject.ObjectId));
                    sheetSelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.RemoteDelete, deletedObject.ObjectId));
                }
            }
            else if (deletedObject.DeletedObjectType == 6u)
            {
                if (Boards.Any(b => b.ObjectId == deletedObject.ObjectId))
                {
                    logger.LogInformation("A board {BoardId} was deleted, updating board list for comment sources...", deletedObject.ObjectId);
                    UpdateBoards();
                }
            }
        }

        /// <summary>
        /// Ignores other organizations and Syncing snapshots. Any other snapshot replaces Projects,
        /// adding None for older backends, and updates the no-projects flag; only a Synced snapshot
        /// goes on to reconcile the tracked project.
        /// </summary>
        private void OnProjectsListUpdated(ProjectsSnapshot snapshot)
        {
            if (snapshot.OrganizationId != OrganizationId)
            {
                return;
            }

            if (snapshot.Status == ProjectsSyncStatus.Syncing)
            {
                return;
            }

            var projects = snapshot.Projects;
            Projects = new ObservableCollection<DomainProject>(UseZalsavex2Backend ? projects : EnsureNoneProjectOption(projects));

            IsShowNoProjectsMessage = projects.Count <= 0;
            RefreshAllowSelection();

            if (snapshot.Status != ProjectsSyncStatus.Synced)
            {
                return;
            }

            // Nothing tracked, or the tracked project is disconnected: only try to restore a
            // selection.
            if (!trackedProjectsByOrg.TryGetValue(snapshot.OrganizationId, out var trackedProject) || trackedProject.IsDisconnected())
            {
                TryRestoreSavedProjectSelection(snapshot);
                return;
            }

            var refreshed = projects.FirstOrDefault(p => p.Equals(trackedProject));
            if (refreshed == null)
            {
                // The tracked project is missing from a synced list of its own organization while
                // a connected project of that organization is selected: forget it and report the
                // deletion. Otherwise stop.
                if (!Project.IsDisconnected() && Project?.OrganizationId == snapshot.OrganizationId && trackedProject.OrganizationId == snapshot.OrganizationId)
                {
                    trackedProjectsByOrg.Remove(snapshot.OrganizationId);
                    logger.LogWarning("Project {Project} is not in the synced list for organization {OrganizationId} ({Count} project(s)). Treating it as deleted.", Project, snapshot.OrganizationId, projects.Count);
                    Messenger.Send(new ProjectDeletedMessage(Project));
                }
                else
                {
                    return;
                }
            }
            else if (refreshed.ProjectName != trackedProject.ProjectName)
            {
                // The tracked instance is renamed in place. When it is also the current Project
                // (the setter stores the same object) the raised ProjectName shows the new name.
                trackedProject.ProjectName = refreshed.ProjectName;
                OnChanged(nameof(ProjectName));
            }

            TryRestoreSavedProjectSelection(snapshot);
        }

        /// <summary>
        /// Acts only when no connected project is selected. It reselects the organization's tracked
        /// project through ChangeProjectCommand, using the instance from Projects, provided this
        /// snapshot still lists it.
        /// </summary>
        private void TryRestoreSavedProjectSelection(ProjectsSnapshot snapshot)
        {
            if (!Project.IsDisconnected() ||
                !trackedProjectsByOrg.TryGetValue(snapshot.OrganizationId, out var trackedProject) ||
                trackedProject.IsDisconnected())
            {
                return;
            }

            var restored = ResolveProjectFromList(trackedProject);
            if (restored?.IsDisconnected() != false ||
                !snapshot.Projects.Any(p => p.Equals(restored)))
            {
                return;
            }

            logger.LogDebug("Restoring saved project {Project} for organization {OrganizationId}.", restored, snapshot.OrganizationId);
            ChangeProjectCommand?.ExecuteIfCan(new ChangeProjectCommandParameter(restored));
        }

        /// <summary>
        /// Only Name changes on the current view models count. Each becomes a UserTyping intent
        /// plus a GeometryAsset or SheetSetAsset notice for bindings that watch the whole object.
        /// </summary>
        private void OnAssetPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == GeometryAsset && e.PropertyName == nameof(AssetViewModel.Name))
            {
                geometrySelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.UserTyping, GeometryAsset.ObjectId, GeometryAsset.Name));
                OnChanged(nameof(GeometryAsset));
            }
            else if (sender == SheetSetAsset && e.PropertyName == nameof(AssetViewModel.Name))
            {
                sheetSelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.UserTyping, SheetSetAsset.ObjectId, SheetSetAsset.Name));
                OnChanged(nameof(SheetSetAsset));
            }
        }

        /// <summary>
        /// Static, so these entities are shared by all instances; SetProgressText and
        /// SetProgressFormattedText change their content before each serialization.
        /// </summary>
        private static readonly StyleProps helpTextStyle = new StyleProps { Color = "supplementary" };
        private static readonly TextEntity helpTextEntity = new TextEntity { Type = TextEntityType.PARAGRAPH, Properties = helpTextStyle };
        private static readonly TextEntity[] helpText = new[] { helpTextEntity };

        private static readonly StyleProps spanTextStyle = new StyleProps { Color = "primary", FontWeight = "bold" };
        private static readonly TextEntity spanTextEntity = new TextEntity { Type = TextEntityType.SPAN, Properties = spanTextStyle };
        private static readonly TextEntity[] spanText = new[] { spanTextEntity };

        // Import
        private SubscriptionToken importAssetsSubscription;
        /// <summary>
        /// Independent of Project and changed only through the ImportProject setter, so an import
        /// can target a project other than the one being shared.
        /// </summary>
        private DomainProject importProject;
        private List<DomainThreeDModelDynamicAsset> importAssets = new List<DomainThreeDModelDynamicAsset>();
        private AssetViewModel importAsset = new AssetViewModel();
        /// <summary>
        /// The import currently shown, or null. Only DropImport clears it, and it is compared by
        /// reference so that events from a replaced import are ignored.
        /// </summary>
        private ImportState importState;
        private bool importing;
        private string importProgressText;
        private double importProgressValue;


        // Sync
        private ProjectSyncStatus assetsListSyncStatus = ProjectSyncStatus.Synced;
        private readonly SyncStatusInfo importAssetsSyncStatusInfo;
    }
}
