/*
 * Backs one project panel in the plugin UI. It keeps the selected organization and project, and
 * remembers the last connected project for each organization. While a connected project is
 * selected it holds subscriptions for that project's assets, boards, deleted objects and access
 * changes. It forwards user and backend asset choices through two AssetSelectionCoordinator
 * instances, and it turns stream and publish progress events into a progress value and formatted
 * JSON text. It also runs one model import at a time through an ImportState. The constructor
 * subscribes to progress events. BindAssetSelection must be called before any asset selection
 * works, and Dispose releases every subscription and handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Events;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.SyncStatus;
using Zalsavex.Plugin.Core.Import.Progress;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Text;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.Models;
using Zalsavex.Plugin.UI.States;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Almetia.Core.Serialization.Json;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.Core.Transport;

using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Core.State;

namespace Zalsavex.Plugin.UI.ViewModels
{
    public partial class NoodleProjectViewModel : Core.Models.NotifyPropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Label for the placeholder project with ProjectId 0 that EnsureNoneProjectOption puts at
        /// the head of a project list when the list has no such entry.
        /// </summary>
        private const string NoneProjectName = "None";
        protected readonly ILogger logger;
        /// <summary>
        /// Resolved from PluginHost in the constructor rather than injected; it is read for the
        /// current organization's subscription status by IsAccessBlocked and
        /// ResubscribeOrganizationStateBindings.
        /// </summary>
        private readonly StateRegistry<Guid, OrganizationState> orgStates;
        /// <summary>
        /// Replaced each time ResubscribeOrganizationStateBindings runs, so only the current
        /// organization's status feeds ApplySubscriptionStatus.
        /// </summary>
        private IDisposable orgSubscriptionStatusSubscription;
        /// <summary>
        /// Guards the assignment of Boards at the end of UpdateBoards, which can finish on a
        /// continuation after an await.
        /// </summary>
        private readonly object updateBoardLock = new();
        protected readonly ITransport transport;
        private readonly NoodleViewModel noodleViewModel;
        private readonly IUserSettingsSyncManager userSettingsManager;
        private readonly IStreamProgressReporter streamProgressReporter;
        private readonly IProjectAssetsService projectAssetsService;
        private readonly ISyncRequestsDispatcher syncDispatcher;
        private readonly IProjectsService projectsService;
        private readonly IBackendNotificationService notifications;
        private SubscriptionToken assetsSubscriptionToken;
        private SubscriptionToken boardSubscriptionToken;
        private SubscriptionToken objectDeletedSubscriptionToken;
        private SubscriptionToken projectAccessSubscriptionToken;
        private SubscriptionToken projectsSubscriptionToken;
        /// <summary>
        /// Accumulates counts and flags for the stream in progress; OnStreamStarting resets it and
        /// OnStreamFinished builds the result message from it.
        /// </summary>
        private readonly StreamingProgressInfo streamingProgressInfo = new StreamingProgressInfo();
        /// <summary>
        /// Remembers the last connected project chosen in each organization; the Project setter
        /// maintains it and TryRestoreSavedProjectSelection reads it.
        /// </summary>
        private readonly Dictionary<Guid, DomainProject> trackedProjectsByOrg = [];
        /// <summary>
        /// Status for the boards fetch in UpdateBoards; assetsSyncStatusInfo follows the project
        /// asset list and importAssetsSyncStatusInfo follows the import project's asset list.
        /// </summary>
        private readonly SyncStatusInfo syncStatusInfo;
        private readonly SyncStatusInfo assetsSyncStatusInfo;
        private readonly SyncStatusInfo importAssetsSyncStatusInfo;
        private ObservableCollection<DomainProject> projects = [];
        private List<DomainThreeDModelDynamicAsset> geometryAssets = [];
        private List<DomainThreeDModelDynamicAsset> sheetSetAssets = [];
        private IEnumerable<DomainBoard> boards = [];
        private Guid? organizationId;
        private DomainProject project;
        private bool streaming;
        private bool publishing;
        private bool publishingSheets;
        private bool allowSelection = true;
        private double progressBarValue;
        private string progressBarText;
        private StreamResultStatus streamResultStatus;
        private IEnumerable<DomainComment> comments = [];
        private Dictionary<Guid, CommentSources> commentSources = [];
        private bool isShowSaveRecommendedStatus;
        /// <summary>
        /// Set only while OnOrganizationIdChanged clears the project, so the Project setter keeps
        /// the new organization's remembered project instead of removing it.
        /// </summary>
        private bool suppressProjectSelectionMapClear;
        /// <summary>
        /// True only for the duration of the OrganizationId assignment in SetOrganizationFromUser,
        /// which lets OnOrganizationIdChanged disconnect streaming first.
        /// </summary>
        private bool userOrganizationChange;
        /// <summary>
        /// Set by SetOrganizationFromUser and read by ShouldIgnoreProjectConfig; unlike
        /// userOrganizationChange it is not cleared in that method's finally block.
        /// </summary>
        private bool ignoreForeignProjectConfig;
        private bool isShowNoProjectsMessage;
        private AssetViewModel geometryAssetViewModel = new();
        private bool isNewGeometryAssetInProgress;
        private AssetViewModel sheetSetAssetViewModel = new();
        private bool isNewSheetAssetInProgress;
        /// <summary>
        /// Each UpdateBoards call cancels and replaces this source, so a slower earlier fetch
        /// cannot overwrite the boards of a later one.
        /// </summary>
        private CancellationTokenSource updateBoardCancellationSource;
        private bool isLiveStreamChecked;
        private string activeSheetSetName = string.Empty;
        private List<DomainUser> mentions;
        private bool showResolvedComments;
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private IEnumerable<RevitViewOrSheetSetItem> views3D = [];
        private IEnumerable<RevitViewOrSheetSetItem> sheetSets = [];
        private string activeView3DId;
        private string activeSheetSetId;
        /// <summary>
        /// Starting panel; the constructor replaces it when the app is deprecated, access is
        /// blocked or the user is signed in.
        /// </summary>
        private string activePanel = "signIn";
        private string revitEditModeBlockedAction;
        private Guid selectedCommentId;
        /// <summary>
        /// Together with hasPublishedAfterReconnect, decides whether the connection-lost message
        /// stays shown, through ShouldShowConnectionLostMessage.
        /// </summary>
        private bool isConnectionLostDuringStreaming;
        private bool hasPublishedAfterReconnect;
        /// <summary>
        /// Null until BindAssetSelection runs; every use goes through a null check, so asset
        /// selection does nothing before binding.
        /// </summary>
        private AssetSelectionCoordinator geometrySelection;
        private AssetSelectionCoordinator sheetSelection;
        private SubscriptionToken importAssetsSubscription;
        /// <summary>
        /// The single import this panel is attached to; DropImport clears it, and ApplyImport
        /// ignores progress for any other state.
        /// </summary>
        private ImportState importState;
        private DomainProject importProject;
        private List<DomainThreeDModelDynamicAsset> importAssets = [];
        private AssetViewModel importAsset = new();
        private bool importing;
        private string importProgressText;
        private double importProgressValue;
        /// <summary>
        /// Starts as Synced so a panel with no project is not treated as loading;
        /// SubscribeToProjectAssets sets it to Syncing and OnProjectAssetsUpdated follows the
        /// snapshots.
        /// </summary>
        private ProjectSyncStatus assetsListSyncStatus = ProjectSyncStatus.Synced;
        /// <summary>
        /// Read from CurrentValue on every access, so a reloaded option takes effect on the next
        /// check.
        /// </summary>
        private bool UseZalsavex2Backend => coreOptionsMonitor.CurrentValue.IsZalsavex2;
        public AccessBlockedViewModel AccessBlockedViewModel { get; set; }

        /// <summary>
        /// OnOrganizationIdChanged runs only when SetProperty reports a new value, so assigning the
        /// current organization again resets nothing.
        /// </summary>
        public Guid? OrganizationId
        {
            get => organizationId;
            set
            {
                if (SetProperty(ref organizationId, value))
                {
                    OnOrganizationIdChanged();
                }
            }
        }

        public ObservableCollection<DomainProject> Projects
        {
            get => projects;
            set => SetProperty(ref projects, value);
        }

        public Guid? DocumentId { get; set; }

        public List<DomainThreeDModelDynamicAsset> GeometryAssets
        {
            get => geometryAssets;
            set => SetProperty(ref geometryAssets, value);
        }

        public List<DomainThreeDModelDynamicAsset> SheetSetAssets
        {
            get => sheetSetAssets;
            set => SetProperty(ref sheetSetAssets, value);
        }

        public IEnumerable<DomainBoard> Boards
        {
            get => boards;
            set => SetProperty(ref boards, value);
        }

        /// <summary>
        /// Changing the project updates the per-organization memory, clears comments, asset
        /// selections, asset and board lists and progress, and disposes the old project's four
        /// subscriptions. It then either starts new drafts for a disconnected project or subscribes
        /// to the new project's notifications.
        /// </summary>
        public DomainProject Project
        {
            get => project;
            set
            {
                if (SetProperty(ref project, value))
                {
                    // A connected project is remembered for the current organization; null or
                    // disconnected clears the entry unless OnOrganizationIdChanged has suppressed
                    // that.
                    if (OrganizationId is { } orgId && orgId != Guid.Empty)
                    {
                        if (project == null || project.IsDisconnected())
                        {
                            if (!suppressProjectSelectionMapClear)
                            {
                                trackedProjectsByOrg.Remove(orgId);
                            }
                        }
                        else
                        {
                            trackedProjectsByOrg[orgId] = project;
                        }
                    }

                    Comments = Enumerable.Empty<DomainComment>();
                    var wasDisconnected = value.IsDisconnected();
                    // Selections are cleared before the lists are emptied, so the coordinators see
                    // the project change as the reason.
                    geometrySelection?.Apply(AssetSelectionIntent.Clear(AssetSelectionChangeReason.ProjectChanged));
                    sheetSelection?.Apply(AssetSelectionIntent.Clear(AssetSelectionChangeReason.ProjectChanged));
                    GeometryAssets = [];
                    SheetSetAssets = [];
                    Boards = [];
                    ResetProgressBar();
                    // Restarts the boards fetch for the new project; for a disconnected project
                    // UpdateBoards just sets an empty list.
                    UpdateBoards();
                    DisposeAssetsSubscription();
                    DisposeBoardSubscription();
                    DisposeObjectDeletedSubscription();
                    DisposeProjectAccessSubscription();
                    // A disconnected project has no backend asset list to wait for, so both
                    // coordinators are marked Synced and start fresh drafts at once.
                    if (wasDisconnected)
                    {
                        geometrySelection?.SetAssetsSyncStatus(ProjectSyncStatus.Synced);
                        sheetSelection?.SetAssetsSyncStatus(ProjectSyncStatus.Synced);
                        geometrySelection?.Apply(AssetSelectionIntent.NewDraft(changeReason: AssetSelectionChangeReason.UserNewDraft));
                        sheetSelection?.Apply(AssetSelectionIntent.NewDraft(changeReason: AssetSelectionChangeReason.UserNewDraft));
                    }
                    else
                    {
                        // These four subscriptions are disposed above on every change, so each
                        // connected project holds its own set.
                        SubscribeToProjectAssets(value);
                        SubscribeToProjectBoardUpdates(value);
                        SubscribeToProjectObjectDeleted(value);
                        SubscribeToProjectAccessChanges(value);
                    }

                    // The streaming panel reflects the previous project, so the panel falls back
                    // to the default; ResetToDefaultPanel keeps it while a stream or publish runs.
                    if (string.Equals(ActivePanel, "streaming", StringComparison.OrdinalIgnoreCase))
                    {
                        ResetToDefaultPanel();
                    }
                }
            }
        }

        /// <summary>
        /// A positive id picks the matching project from Projects, or creates a bare project with
        /// an empty name when none matches; 0 or below clears the project. For example, setting 42
        /// with no project 42 in the list selects a new DomainProject with ProjectId 42.
        /// </summary>
        public long ProjectId
        {
            get => Project?.ProjectId ?? 0;
            set
            {
                Project = value > 0
                    ? Projects.FirstOrDefault(p => p.ProjectId == value)
                    ?? new DomainProject { ProjectId = value, ProjectName = string.Empty }
                    : null;
            }
        }

        public string ProjectName
        {
            get => Project?.ProjectName;
            // The name is written on the current project instance rather than on a copy; nothing
            // happens without a project, and null is stored as an empty string.
            set
            {
                if (project != null)
                {
                    project.ProjectName = value ?? string.Empty;
                    OnChanged(nameof(ProjectName));
                }
            }
        }

        /// <summary>
        /// On a real change the PropertyChanged handler moves from the old view model to the new
        /// one, so only the current asset's renames reach OnAssetPropertyChanged.
        /// </summary>
        public AssetViewModel GeometryAsset
        {
            get => geometryAssetViewModel;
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

        /// <summary>
        /// Same handler hand-over as GeometryAsset, for the sheet set asset.
        /// </summary>
        public AssetViewModel SheetSetAsset
        {
            get => sheetSetAssetViewModel;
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

        /// <summary>
        /// Any change to Streaming, Publishing or PublishingSheets recomputes AllowSelection.
        /// </summary>
        public bool Streaming
        {
            get => streaming;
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
            set
            {
                // streamingProgressInfo.PublishingSheets is written before SetProperty, and even
                // when the value is unchanged, because RefreshAllowSelection reads that flag
                // rather than this property.
                streamingProgressInfo.PublishingSheets = value;
                if (SetProperty(ref publishingSheets, value))
                {
                    RefreshAllowSelection();
                }
            }
        }

        public bool AllowSelection
        {
            get => allowSelection;
            set => SetProperty(ref allowSelection, value);
        }

        public double ProgressBarValue
        {
            get => progressBarValue;
            set => SetProperty(ref progressBarValue, value);
        }

        public string ProgressBarText
        {
            get => progressBarText;
            set => SetProperty(ref progressBarText, value);
        }

        /// <summary>
        /// Picking an import project clears the chosen import asset, its list and its subscription.
        /// For null or a disconnected project the import list status goes to Synced and nothing
        /// more happens. Otherwise the status goes to Syncing, the service subscription is opened,
        /// cached assets are applied and a refresh is requested.
        /// </summary>
        public DomainProject ImportProject
        {
            get => importProject;
            private set
            {
                if (!SetProperty(ref importProject, value))
                {
                    return;
                }

                ImportAsset = new AssetViewModel();
                ImportAssets = [];
                DisposeImportAssetsSubscription();

                if (value == null || value.IsDisconnected())
                {
                    UpdateImportAssetsSyncStatus(ProjectSyncStatus.Synced);
                    return;
                }

                UpdateImportAssetsSyncStatus(ProjectSyncStatus.Syncing);
                // The subscription is opened before the refresh is requested, so snapshots
                // produced by that refresh reach OnImportAssetsUpdated.
                importAssetsSubscription = projectAssetsService.Subscribe(value, OnImportAssetsUpdated);
                // Not awaited; ApplyCachedImportAssetsAsync checks on its own whether the import
                // project is still the same when the cache read returns.
                _ = ApplyCachedImportAssetsAsync(value);
                _ = projectAssetsService.TryRefreshAsync(value, RefreshTrigger.Subscribe);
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

        public double ImportProgressValue
        {
            get => importProgressValue;
            private set => SetProperty(ref importProgressValue, value);
        }

        public StreamResultStatus StreamResultStatus
        {
            get => streamResultStatus;
            set => SetProperty(ref streamResultStatus, value);
        }

        public IEnumerable<DomainComment> Comments
        {
            get => comments;
            set => SetProperty(ref comments, value);
        }

        public Dictionary<Guid, CommentSources> CommentSources
        {
            get => commentSources;
            set => SetProperty(ref commentSources, value);
        }

        public Guid SelectedCommentId
        {
            get => selectedCommentId;
            set => SetProperty(ref selectedCommentId, value);
        }

        public bool IsShowSaveRecommendedStatus
        {
            get => isShowSaveRecommendedStatus;
            set => SetProperty(ref isShowSaveRecommendedStatus, value);
        }

        public bool IsShowNoProjectsMessage
        {
            get => isShowNoProjectsMessage;
            set => SetProperty(ref isShowNoProjectsMessage, value);
        }

        public bool IsNewGeometryAssetInProgress
        {
            get => isNewGeometryAssetInProgress;
            private set => SetProperty(ref isNewGeometryAssetInProgress, value);
        }

        public bool IsNewSheetAssetInProgress
        {
            get => isNewSheetAssetInProgress;
            private set => SetProperty(ref isNewSheetAssetInProgress, value);
        }

        public bool IsLiveStreamChecked
        {
            get => isLiveStreamChecked;
            set => SetProperty(ref isLiveStreamChecked, value);
        }

        /// <summary>
        /// Stored on the parent NoodleViewModel, so the value is shared with it rather than held by
        /// this panel.
        /// </summary>
        public bool ShowEditViewSheetSetsHelp
        {
            get => noodleViewModel.ShowEditViewSheetSetsHelp;
            set => noodleViewModel.ShowEditViewSheetSetsHelp = value;
        }

        public string ActiveSheetSetName
        {
            get => activeSheetSetName;
            set => SetProperty(ref activeSheetSetName, value);
        }

        public List<DomainUser> Mentions
        {
            get => mentions;
            set => SetProperty(ref mentions, value);
        }

        public bool ShowResolvedComments
        {
            get => showResolvedComments;
            set => SetProperty(ref showResolvedComments, value);
        }

        public SyncStatusInfo SyncStatusInfo => syncStatusInfo;
        public SyncStatusInfo AssetsSyncStatusInfo => assetsSyncStatusInfo;
        public SyncStatusInfo ImportAssetsSyncStatusInfo => importAssetsSyncStatusInfo;

        /// <summary>
        /// True while any of the three stream or publish flags is set; panel routing uses it to
        /// keep or redirect to the streaming panel.
        /// </summary>
        public bool AnyStreamPublishInProgress => Streaming || Publishing || PublishingSheets;

        public IEnumerable<RevitViewOrSheetSetItem> Views3d
        {
            get => views3D;
            set => SetProperty(ref views3D, value);
        }

        public string Active3dView
        {
            get => activeView3DId;
            set => SetProperty(ref activeView3DId, value);
        }

        public IEnumerable<RevitViewOrSheetSetItem> SheetSets
        {
            get => sheetSets;
            set => SetProperty(ref sheetSets, value);
        }

        public string ActiveSheetSet
        {
            get => activeSheetSetId;
            set => SetProperty(ref activeSheetSetId, value);
        }

        public string ActivePanel
        {
            get => activePanel;
            set => SetProperty(ref activePanel, value);
        }

        public string RevitEditModeBlockedAction
        {
            get => revitEditModeBlockedAction;
            set => SetProperty(ref revitEditModeBlockedAction, value);
        }

        public ICommand ChangeProjectCommand { get; set; }
        public ICommand ChangeStreamingCommand { get; set; }
        public ICommand ChangePublishingCommand { get; set; }
        public ICommand OpenHelpRevit3dCommand { get; set; }
        public ICommand OpenHelpRevitSheetsCommand { get; set; }
        public ICommand ShowLegacySheetSetLearnMoreCommand { get; set; }
        public ICommand ChangePublishingSheetsCommand { get; set; }
        public ICommand EditRevit3dViewCommand { get; set; }
        public ICommand EditRevitSheetSetCommand { get; set; }
        public ICommand DisconnectProjectCommand { get; set; }
        public ICommand OpenInZalsavexCommand { get; set; }
        public ICommand PlaceCommentCommand { get; set; }
        public ICommand SelectCommentCommand { get; set; }
        public ICommand SetCommentStatusCommand { get; set; }
        public ICommand DeleteCommentCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand PublishNewGeometryAssetCommand { get; set; }
        public ICommand Edit3dAssetNameCommand { get; set; }
        public ICommand EditSheetSetAssetNameCommand { get; set; }
        public ICommand ChangeGeometryAssetCommand { get; set; }
        public ICommand PublishNewSheetAssetCommand { get; set; }
        public ICommand ChangeSheetAssetCommand { get; set; }
        public ICommand CancelNewAssetDraftCommand { get; set; }
        public ICommand RefreshRemoteCommand { get; set; }
        public ICommand ChangeActive3dView { get; set; }
        public ICommand ChangeActiveSheetSet { get; set; }
        public ICommand PanelChangedCommand { get; set; }
        public NoodleProjectViewModel(
            NoodleViewModel noodleViewModel,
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
            this.noodleViewModel = noodleViewModel;
            this.streamProgressReporter = streamProgressReporter;
            this.userSettingsManager = userSettingsManager;
            this.transport = transport;
            this.projectAssetsService = projectAssetsService;
            // Five of the dependencies are checked with ThrowIfNull; the first five are stored as
            // passed.
            this.syncDispatcher = syncDispatcher.ThrowIfNull(nameof(syncDispatcher));
            this.projectsService = projectsService.ThrowIfNull(nameof(projectsService));
            this.notifications = notifications.ThrowIfNull(nameof(notifications));
            this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
            this.logger = logger.ThrowIfNull(nameof(logger));
            orgStates = PluginHost.Instance.GetService<StateRegistry<Guid, OrganizationState>>();
            AccessBlockedViewModel = new AccessBlockedViewModel();

            // Each of the three status objects gets its own new Guid, so they are tracked
            // separately.
            syncStatusInfo = new SyncStatusInfo(Guid.NewGuid(), coreOptionsMonitor);
            assetsSyncStatusInfo = new SyncStatusInfo(Guid.NewGuid(), coreOptionsMonitor);
            importAssetsSyncStatusInfo = new SyncStatusInfo(Guid.NewGuid(), coreOptionsMonitor);

            // Priority of the starting panel: updateRequired, then subscriptionNotValid, then
            // share; otherwise the field keeps signIn.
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

            // Hooks the two initial asset view models; after this the GeometryAsset and
            // SheetSetAsset setters move the handler on each replacement.
            geometryAssetViewModel.PropertyChanged += OnAssetPropertyChanged;
            sheetSetAssetViewModel.PropertyChanged += OnAssetPropertyChanged;

            // Guid.Empty is passed when there is no geometry asset; GetZalsavexLink only uses the
            // asset id on the Zalsavex 2 link form.
            OpenInZalsavexCommand = new RelayCommand(() => OpenModelInZalsavex(Project, GeometryAsset?.ObjectId ?? Guid.Empty));
            // Both help commands start an external process with a fixed address.
            OpenHelpRevit3dCommand = new RelayCommand(() => ProcessUtilities.StartProcess("https://help.autodesk.com/view/RVT/2024/ENU/?guid=GUID-B3354433-8ED8-4DA7-8078-C2514195BEB5"));
            OpenHelpRevitSheetsCommand = new RelayCommand(() => ProcessUtilities.StartProcess("https://help.autodesk.com/view/RVT/2024/ENU/?guid=GUID-C9D5E601-C402-41A4-8521-4233EC8B03D3"));

            // The command cannot execute with a null parameter; ApplyGeometrySelectionIntent also
            // does nothing until the coordinator is bound.
            ChangeGeometryAssetCommand = new RelayCommand<ChangeAssetCommandParameter>(
                ApplyGeometrySelectionIntent,
                p => p != null);

            ChangeSheetAssetCommand = new RelayCommand<ChangeAssetCommandParameter>(
                ApplySheetSelectionIntent,
                p => p != null);

            // CanExecute accepts only the exact strings "3D" and "Sheet", the same two cases
            // CancelNewAssetDraft handles.
            CancelNewAssetDraftCommand = new RelayCommand<string>(CancelNewAssetDraft, p => p is "3D" or "Sheet");

            // Refreshes the projects of the current organization, the current project's assets and
            // its boards; each step returns early when it has no organization or project.
            RefreshRemoteCommand = new RelayCommand(() =>
            {
                RefreshProjects();
                UpdateAssets();
                UpdateBoards();
            });

            // The requested panel is written to the field without a change notification. Access
            // blocking and deprecation then override it through SetActivePanel. Leaving the
            // comments panel runs CancelCommand when it can execute, and share becomes streaming
            // while a stream or publish is running.
            PanelChangedCommand = new RelayCommand<string>(p =>
            {
                if (p == null)
                {
                    // A null panel id is logged and leaves the current panel untouched.
                    logger.LogError("Empty panel ID value.");
                    return;
                }

                activePanel = p;

                if (IsAccessBlocked())
                {
                    SetActivePanel("subscriptionNotValid");
                    return;
                }

                if (noodleViewModel.IsDeprecated)
                {
                    SetActivePanel("updateRequired");
                    return;
                }

                if (!string.Equals(p, "comments", StringComparison.OrdinalIgnoreCase))
                {
                    CancelCommand?.ExecuteIfCan();
                }

                if (string.Equals(p, "share", StringComparison.OrdinalIgnoreCase) && AnyStreamPublishInProgress)
                {
                    SetActivePanel("streaming");
                }
            });


            // Progress handlers are attached for the whole lifetime of the view model; Dispose
            // removes the same set.
            SubscribeProgressEvents();
        }

        public void Dispose()
        {
            // DropImport removes this panel's progress handler before Cancel, so progress raised
            // by the cancellation is not applied to a disposed panel.
            if (importState != null)
            {
                var state = importState;
                DropImport(state);
                state.Cancel();
            }

            DisposeImportAssetsSubscription();
            // Leaves the import list status at Synced after the subscription is gone.
            UpdateImportAssetsSyncStatus(ProjectSyncStatus.Synced);
            DisposeAssetsSubscription();
            DisposeBoardSubscription();
            DisposeObjectDeletedSubscription();
            DisposeProjectAccessSubscription();
            projectsSubscriptionToken?.Dispose();
            // Cancels any boards fetch in flight so its result is not assigned after disposal.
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

            // Coordinator handlers are removed only when BindAssetSelection has set the
            // coordinator.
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

        internal void Activate()
        {
            // Started without awaiting; the panel and draft checks below run with the organization
            // as it stands now.
            _ = UpdateOrganization();

            // Signed-out users always see signIn; signed-in users move from none or signIn to
            // share, and any other panel is kept.
            if (!noodleViewModel.IsSignedIn)
            {
                SetActivePanel("signIn");
            }
            else if (string.Equals(activePanel, "none", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(activePanel, "signIn", StringComparison.OrdinalIgnoreCase))
            {
                SetActivePanel("share");
            }

            // Only a connected project can be loading its asset list; a disconnected or missing
            // project counts as not loading.
            var isAssetsListLoading = !Project.IsDisconnected() && IsAssetsListSyncing;

            // An asset with no name gets an automatically named new draft, unless the list is
            // still loading, since a loading list may yet bring the asset to select.
            if (geometrySelection != null && !isAssetsListLoading && string.IsNullOrEmpty(GeometryAsset.Name))
            {
                geometrySelection.Apply(AssetSelectionIntent.NewDraft(changeReason: AssetSelectionChangeReason.AutoNamed));
            }

            if (sheetSelection != null && !isAssetsListLoading && string.IsNullOrEmpty(SheetSetAsset.Name))
            {
                sheetSelection.Apply(AssetSelectionIntent.NewDraft(changeReason: AssetSelectionChangeReason.AutoNamed));
            }
        }

        /// <summary>
        /// Binds the geometry and sheet set asset selection coordinators.
        /// </summary>
        /// <param name="geometry">Geometry selection coordinator.</param>
        /// <param name="sheetSet">Optional sheet set selection coordinator.</param>
        internal void BindAssetSelection(AssetSelectionCoordinator geometry, AssetSelectionCoordinator sheetSet = null)
        {
            // The geometry coordinator is required; the sheet coordinator may be null, and then
            // every sheet action does nothing.
            geometrySelection = geometry.ThrowIfNull(nameof(geometry));
            sheetSelection = sheetSet;
            // Coordinator changes come back through these handlers, which rebuild GeometryAsset
            // and SheetSetAsset from each snapshot.
            geometrySelection.SelectionChanged += OnGeometrySelectionChangedFromCoordinator;
            if (sheetSelection != null)
            {
                sheetSelection.SelectionChanged += OnSheetSelectionChangedFromCoordinator;
            }
        }

        /// <summary>
        /// Confirms the current geometry selection before publish (valid id or resolvable create). Returns <c>false</c> when a new name was required but still blank.
        /// </summary>
        internal bool EnsureGeometryPublishReady()
        {
            // Without a bound coordinator, publishing is reported as not ready.
            return geometrySelection?.EnsurePublishReady() ?? false;
        }

        /// <summary>
        /// Confirms the current sheet-set selection before publish. Zalsavex 2.0 sheet publish reuses geometry.
        /// </summary>
        internal bool EnsureSheetPublishReady()
        {
            // On the Zalsavex 2 backend sheet publishing uses the geometry selection, so the sheet
            // coordinator is not consulted.
            if (UseZalsavex2Backend)
            {
                return EnsureGeometryPublishReady();
            }
            return sheetSelection?.EnsurePublishReady() ?? false;
        }

        internal async Task UpdateOrganization()
        {
            // Waits until any organization fetch in progress on the parent has finished, so the
            // organization list checked below is complete.
            await EnsureOrganizationsLoaded();

            // An organization that is no longer in the user's list is dropped, so a default is
            // chosen instead.
            if (OrganizationId.HasValue && OrganizationId.Value != Guid.Empty && !noodleViewModel.Organizations.Any(o => o.OrganizationId == OrganizationId.Value))
            {
                OrganizationId = null;
            }

            if (!OrganizationId.HasValue)
            {
                var defaultOrganizationId = await GetDefaultOrganizationId();
                // Checked again after the await, because OrganizationId may have been set while
                // the default was being fetched; a value set that way is kept.
                if (!OrganizationId.HasValue)
                {
                    OrganizationId = defaultOrganizationId;
                }
            }

            // Runs even when the organization did not change, so the subscription status binding
            // is always current after this call.
            ResubscribeOrganizationStateBindings();

            // Only subscribes when no projects subscription exists; OnOrganizationIdChanged has
            // already subscribed when the organization changed above.
            if (projectsSubscriptionToken == null)
            {
                SubscribeToOrganizationProjects();
            }
        }

        /// <summary>
        /// A non-empty id moves the panel to comments before selecting; the default empty Guid
        /// clears the selection and leaves the panel as it is.
        /// </summary>
        public void SetSelectedCommentId(Guid id = new())
        {
            if (id != Guid.Empty && ActivePanel != "comments")
            {
                ActivePanel = "comments";
            }

            SelectedCommentId = id;
        }

        public void ResetToDefaultPanel()
        {
            // While a stream or publish runs the current panel is kept, except the empty none
            // panel, which is still replaced.
            if (AnyStreamPublishInProgress &&
                !string.Equals(ActivePanel, "none", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var last = ActivePanel;
            SetActivePanel(noodleViewModel.IsSignedIn ? "share" : "signIn");

            // When the panel id is unchanged SetProperty raises nothing, so the notification is
            // raised by hand.
            if (string.Equals(ActivePanel, last, StringComparison.OrdinalIgnoreCase))
            {
                // Make sure that this change is always called when this method is called
                OnChanged(nameof(ActivePanel));
            }

            ResetProgressBar();
        }

        internal void ShowEmptyPanel()
        {
            var lastActivePanel = ActivePanel;
            // Written directly, not through SetActivePanel, so access or deprecation checks do not
            // replace the empty panel.
            ActivePanel = "none";

            if (string.Equals(ActivePanel, lastActivePanel, StringComparison.OrdinalIgnoreCase))
            {
                OnChanged(nameof(ActivePanel));
            }

            ResetProgressBar();
        }

        /// <summary>
        /// Drops the projects subscription and every remembered project, then resets the service.
        /// </summary>
        internal void ResetProjectsService()
        {
            projectsSubscriptionToken?.Dispose();
            projectsSubscriptionToken = null;
            trackedProjectsByOrg.Clear();
            projectsService.Reset();
            // The field is replaced and notified by hand only when the list has items, so an empty
            // list raises no notification.
            if (projects.Count > 0)
            {
                projects = [];
                OnChanged(nameof(Projects));
            }
        }

        /// <summary>
        /// Sets the organization as a user change, so the streaming project is disconnected
        /// and project config from another organization is ignored.
        /// </summary>
        internal void SetOrganizationFromUser(Guid organizationId)
        {
            if (organizationId == Guid.Empty || OrganizationId == organizationId)
            {
                return;
            }

            // Both flags are set before OrganizationId changes, because OnOrganizationIdChanged
            // reads userOrganizationChange during the assignment.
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
        /// Ensure the project config from another organization is ignored when the organization is changing.
        /// </summary>
        internal bool ShouldIgnoreProjectConfig(DomainProject project)
        {
            // Returns false unless a user-driven organization change has happened and a non-empty
            // organization is selected. For example, after switching to organization A, a project
            // config belonging to organization B returns true and one for A returns false.
            if (!ignoreForeignProjectConfig || !OrganizationId.HasValue || OrganizationId.Value == Guid.Empty)
            {
                return false;
            }

            return project.OrganizationId != OrganizationId;
        }

        /// <summary>
        /// Each released organization loses its service data and its remembered project; the
        /// projects subscription is dropped only when the current organization is among them.
        /// </summary>
        internal void ReleaseOrganizations(IEnumerable<Guid> organizationIds)
        {
            foreach (var organizationId in organizationIds)
            {
                projectsService.ReleaseOrganization(organizationId);
                trackedProjectsByOrg.Remove(organizationId);

                if (OrganizationId == organizationId)
                {
                    projectsSubscriptionToken?.Dispose();
                    projectsSubscriptionToken = null;
                }
            }
        }

        /// <summary>
        /// Uses the Publish trigger; nothing is requested for a missing or disconnected project.
        /// </summary>
        public void RequestProjectAssetsRefresh()
        {
            if (Project == null || Project.IsDisconnected())
            {
                return;
            }
            _ = projectAssetsService.TryRefreshAsync(Project, RefreshTrigger.Publish);
        }

        /// <summary>
        /// UseZalsavex2Backend chooses between separate titles for models and sheet sets; otherwise
        /// one shared asset title is used.
        /// </summary>
        protected string GetEditNameDialogTitle(bool isSheetSet)
        {
            if (UseZalsavex2Backend)
            {
                return isSheetSet ? UIStrings.NewSheetSetName_Title : UIStrings.NewModelName_Title;
            }
            return UIStrings.NewAssetName_Title;
        }

        /// <summary>
        /// Deprecation wins over access blocking, and both win over the requested panel, so no
        /// caller can show another panel in those states.
        /// </summary>
        internal void SetActivePanel(string panelId)
        {
            if (noodleViewModel.IsDeprecated)
            {
                ActivePanel = "updateRequired";
            }
            else if (IsAccessBlocked())
            {
                ActivePanel = "subscriptionNotValid";
            }
            else
            {
                ActivePanel = panelId;
            }
        }

        /// <summary>
        /// Builds a bold title line followed by the paused text, and sets the bar to -1, which the
        /// progress view treats as indeterminate.
        /// </summary>
        internal void ShowConnectionLostDuringStreaming()
        {
            isConnectionLostDuringStreaming = true;
            hasPublishedAfterReconnect = false;

            var formatted = new NoodleFormattedTextBuilder();
            formatted.AddSpan(UIStrings.StreamingProgress_ConnectionLostTitle, spanTextStyle);
            formatted.AddLineBreak();
            formatted.AddSpan(UIStrings.StreamingProgress_ConnectionLostPaused);
            SetProgressFormattedText(formatted.Entities);
            SetProgressToInfinite();
        }

        internal void ClearConnectionLostDuringStreaming()
        {
            // The progress bar is cleared only if the connection-lost message is still showing, so
            // a result shown after a publish on reconnect stays.
            if (ShouldShowConnectionLostMessage())
            {
                ResetProgressBar();
            }

            isConnectionLostDuringStreaming = false;
            hasPublishedAfterReconnect = false;
        }

        protected virtual void DisconnectStreamingProject()
        {
            // Override in child classes if streaming needs to be disconnected.
        }

        /// <summary>
        /// Static, so shared by every instance; SetProgressFormattedText replaces helpTextEntity's
        /// children on each call and serializes helpText.
        /// </summary>
        private static readonly StyleProps helpTextStyle = new() { Color = "supplementary" };
        private static readonly TextEntity helpTextEntity = new() { Type = TextEntityType.Div, Properties = helpTextStyle };
        private static readonly TextEntity[] helpText = [helpTextEntity];

        /// <summary>
        /// Records which action was blocked, publish or stream, for the revitEditModeBlocked panel.
        /// </summary>
        public void SetEditModeBlocked(bool isPublishing)
        {
            RevitEditModeBlockedAction = isPublishing ? "publish" : "stream";
            SetActivePanel("revitEditModeBlocked");
        }

        private void OnImportAssetsUpdated(ProjectAssetsSnapshot snapshot)
        {
            // Snapshots for any project other than the current import project are ignored, so a
            // late snapshot from a previous selection changes nothing.
            if (importProject == null || !snapshot.Project.Equals(importProject))
            {
                return;
            }

            // The status follows every snapshot; ApplyImportAssets then replaces the list only for
            // Synced snapshots.
            UpdateImportAssetsSyncStatus(snapshot.Status);
            ApplyImportAssets(snapshot);
        }

        private async Task ApplyCachedImportAssetsAsync(DomainProject project)
        {
            try
            {
                // Keep the cache read off the UI thread.
                var snapshot = await Task.Run(() => projectAssetsService.GetCurrent(project)).ConfigureAwait(false);
                // A cache that is missing or not Synced, or a project changed during the read,
                // leaves the list as it is.
                if (snapshot?.Status != ProjectSyncStatus.Synced ||
                    importProject == null ||
                    !importProject.Equals(project))
                {
                    return;
                }

                ApplyImportAssets(snapshot);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, because the caller discards the task.
                logger.LogError(ex, "There was an error reading cached import assets for project {Project}.", project);
            }
        }

        private void ApplyImportAssets(ProjectAssetsSnapshot snapshot)
        {
            if (importProject == null || !snapshot.Project.Equals(importProject))
            {
                return;
            }

            if (snapshot.Status != ProjectSyncStatus.Synced)
            {
                return;
            }

            // Only visible geometry assets with a non-blank name can be imported.
            var assets = snapshot.Assets
                .Where(item => !item.IsHidden && item.IsGeometryAsset() && !string.IsNullOrWhiteSpace(item.Name))
                .ToList();

            ImportAssets = assets;

            // A chosen asset that is no longer in the refreshed list is replaced by an empty
            // selection; an empty selection is kept.
            if (importAsset.ObjectId != Guid.Empty && assets.All(item => item.ObjectId != importAsset.ObjectId))
            {
                ImportAsset = new AssetViewModel();
            }
        }

        private void OnImportProgress(IProgress progress)
        {
            if (importState == null)
            {
                return;
            }

            // Passes the current state so ApplyImport can reject progress once another import has
            // taken its place.
            ApplyImport(importState, progress);
        }

        /// <summary>
        /// Single-assignment entry point for import progress so label and value stay coherent.
        /// Called from the import state's Progress callback and from cached replay on Attach.
        /// </summary>
        private void ApplyImport(ImportState state, IProgress progress)
        {
            if (importState != state)
            {
                return; // Stale: import was cancelled or replaced.
            }

            // Total 0 or below shows an indeterminate bar; otherwise the percentage is 100 times
            // Imported over Total, so 5 of 20 gives 25.
            if (progress is LoadingModel loading)
            {
                if (loading.Total <= 0)
                {
                    ShowImportProgress("Starting import.", -1);
                    return;
                }

                ShowImportProgress($"Imported {loading.Imported} of {loading.Total}.", 100.0 * loading.Imported / loading.Total);
                return;
            }

            if (progress is CancellingImport)
            {
                ShowImportProgress("Stopping import.", -1);
                return;
            }

            // Cancelled and failed imports end at 0, and a failure without a message gets a
            // generic one.
            if (progress is ImportCancelled)
            {
                CompleteImport(state, "Import cancelled.", 0);
                return;
            }

            if (progress is ImportFailed failed)
            {
                CompleteImport(state, string.IsNullOrWhiteSpace(failed.Message) ? "Import failed." : failed.Message, 0);
                return;
            }

            // ImportFinished is ignored after cancellation was requested, so the cancel message
            // from ImportCancelled is not overwritten by a completion message.
            if (progress is ImportFinished && !state.CancellationToken.IsCancellationRequested)
            {
                CompleteImport(state, "Import complete.", 100);
            }
        }

        /// <summary>
        /// Adopts an import state so progress and the Cancel button reconnect.
        /// </summary>
        public void AttachImport(ImportState state)
        {
            // Attaching the same state again does nothing, so repeated calls do not add a second
            // progress handler.
            state.ThrowIfNull(nameof(state));

            if (ReferenceEquals(importState, state))
            {
                return;
            }

            importState = state;
            // Unbind lets the state's owner detach this panel later; DetachImport ignores it if
            // another state has been attached since.
            state.Unbind = () => DetachImport(state);
            state.ProgressChanged += OnImportProgress;

            if (importProject == null || !importProject.Equals(state.Project))
            {
                // Setting ImportProject resets ImportAsset to an empty model, so the asset is
                // aligned with the state after the project.
                ImportProject = state.Project;
            }

            if (importAsset.ObjectId != state.ModelId)
            {
                // Builds the asset selection from the state's model id and name, so a panel that
                // reattaches shows the model being imported.
                ImportAsset = new AssetViewModel(new DomainThreeDModelDynamicAsset
                {
                    ObjectId = state.ModelId,
                    Name = state.AssetName
                });
            }

            Importing = true;

            // The last progress object is replayed through ApplyImport, so a finished, failed or
            // cancelled import completes and detaches at once.
            if (state.LastProgress is { } cached)
            {
                ApplyImport(state, cached);
                return;
            }

            // Transient text with no progress replays as-is.
            ShowImportProgress(state.ProgressText ?? "Starting import.", state.ProgressText == null ? -1 : state.ProgressValue);
        }

        public void SelectImportProject(DomainProject selected)
        {
            selected.ThrowIfNull(nameof(selected));

            // The project is locked while an import runs, and disconnected projects are not
            // importable.
            if (Importing)
            {
                return;
            }

            if (selected.IsDisconnected())
            {
                return;
            }

            logger.LogInformation("Import project changed - {Project}.", selected);
            ImportProject = selected;
        }

        public void SelectImportAsset(Guid assetId, string name)
        {
            if (Importing)
            {
                return;
            }

            // A null name is stored as an empty string; the selection is locked while importing.
            ImportAsset = new AssetViewModel(new DomainThreeDModelDynamicAsset
            {
                ObjectId = assetId,
                Name = name ?? string.Empty
            });
        }

        public void SetImporting(bool importingRequested)
        {
            // A false request cancels the attached import, if any; progress events then report the
            // outcome.
            if (!importingRequested)
            {
                importState?.Cancel();
                return;
            }

            var selectedProject = importProject;
            // Starting needs a connected import project, a chosen asset and no import in progress;
            // otherwise the request is ignored.
            if (selectedProject == null || selectedProject.IsDisconnected() || Importing || importAsset.ObjectId == Guid.Empty)
            {
                return;
            }

            var cancellationSource = new CancellationTokenSource();
            var state = new ImportState(selectedProject, importAsset.ObjectId, importAsset.Name, cancellationSource);

            logger.LogInformation("Import started - Project {Project}, model {ModelId}.", selectedProject, importAsset.ObjectId);

            // Attached before the dispatcher starts, so progress raised during TryStartImport
            // already reaches this panel.
            AttachImport(state);

            if (!syncDispatcher.TryStartImport(state))
            {
                // After DetachImport importState is null, so this message is shown but not
                // remembered on the rejected state.
                DetachImport(state);
                ShowImportProgress("Import is not available for this application.", 0);
            }
        }

        internal void ClearImportSelection()
        {
            // Drop before Cancel, as in Dispose, so cancellation progress is not applied to a
            // cleared selection.
            if (importState != null)
            {
                var state = importState;
                DropImport(state);
                state.Cancel();
            }

            Importing = false;
            // Clearing the project also resets the asset list, chosen asset and list subscription
            // through the ImportProject setter.
            ImportProject = null;
            ShowImportProgress(null, 0);
        }

        private void DetachImport(ImportState state)
        {
            // Only the attached state can detach this panel; a stale Unbind callback changes
            // nothing.
            if (!ReferenceEquals(importState, state))
            {
                return;
            }

            DropImport(state);
            Importing = false;
            ImportProgressText = null;
            ImportProgressValue = 0;
        }

        /// <summary>
        /// Drops this panel's reference to the import state.
        /// </summary>
        private void DropImport(ImportState state)
        {
            // Removes the progress handler and forgets the state, without cancelling it; the state
            // keeps running without this panel.
            if (!ReferenceEquals(importState, state))
            {
                return;
            }

            state.ProgressChanged -= OnImportProgress;
            importState = null;
        }

        /// <summary>
        /// Reports progress on the state too, so a panel that reattaches later can replay it.
        /// </summary>
        private void ShowImportProgress(string text, double value)
        {
            // Remembered on the state first, so a panel attaching later replays the same text and
            // value. A value of -1 means indeterminate.
            importState?.Remember(text, value);
            ImportProgressText = FormatImportProgress(text);
            ImportProgressValue = value;
        }

        private void CompleteImport(ImportState state, string text, double value)
        {
            // Progress is shown while the state is still attached, so the final text is remembered
            // on it, and only then dropped.
            ShowImportProgress(text, value);
            Importing = false;
            DropImport(state);
        }

        /// <summary>
        /// Wraps the progress label as the plugin's formatted-text JSON. The label is a TextBlock
        /// bound directly to this value, so it must already parse as JSON. <see cref="SetProgressFormattedText"/>
        /// uses the same shape.
        /// </summary>
        private static string FormatImportProgress(string text)
        {
            // Null or empty text yields null, which clears the label.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // The text goes in a bold primary span inside a supplementary div, and the JSON is an
            // array holding that one div.
            var span = new TextEntity
            {
                Type = TextEntityType.Span,
                Content = text,
                Properties = new StyleProps { Color = "primary", FontWeight = "bold" }
            };
            var div = new TextEntity
            {
                Type = TextEntityType.Div,
                Properties = new StyleProps { Color = "supplementary" },
                Entities = [span]
            };
            return new[] { div }.ToJson();
        }

        private void DisposeImportAssetsSubscription()
        {
            importAssetsSubscription?.Dispose();
            importAssetsSubscription = null;
        }

        private void SubscribeProgressEvents()
        {
            // One handler for every reporter event; UnsubscribeProgressEvents must remove the same
            // list so the reporter keeps no reference to a disposed panel.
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

        private void ShowPublishProgress(int index, int total)
        {
            // Each item is one equal step of 100, and index 0 is shown as half a step. With total
            // 4, index 0 gives 12.5, index 1 gives 25 and index 4 gives 100.
            var step = 100D / total;
            var value = index == 0 ? 0.5D * step : index * step;
            SetProgressBarValue(value);
        }

        private void ShowConversionProgress(int conversionIndex, int objectIndex, ConversionType conversionType)
        {
            // The text shows the object index against the object or sheet count, while the bar
            // follows conversionIndex against the number of conversions.
            var conversionTypeString = conversionType == ConversionType.General ? UIStrings.StreamingProgress_ConvertingElement : UIStrings.StreamingProgress_ConvertingSheet;
            var objectsCount = conversionType == ConversionType.General ?
                streamingProgressInfo.ConvertObjectsCount : streamingProgressInfo.ConvertSheetsCount;

            // With no objects counted, a fixed text without numbers is shown.
            conversionTypeString = objectsCount >= 1
                ? string.Format(conversionTypeString, objectIndex, objectsCount)
                : UIStrings.StreamingProgress_ConvertingElementNoObjects;

            SetProgressText(conversionTypeString);
            SetProgressBarValue(conversionIndex, streamingProgressInfo.ConversionsCount);
        }

        private void ShowAnnotationExtractionProgress(int viewIndex, int viewsCount)
        {
            // The text and the bar both use viewIndex over viewsCount.
            SetProgressText(string.Format(UIStrings.StreamingProgress_ExtractingAnnotations, viewIndex, viewsCount));
            SetProgressBarValue(viewIndex, viewsCount);
        }

        /// <summary>
        /// Reused by SetProgressText for every plain message; the content is overwritten before
        /// each serialization.
        /// </summary>
        private static readonly StyleProps spanTextStyle = new() { Color = "primary", FontWeight = "bold" };
        private static readonly TextEntity spanTextEntity = new() { Type = TextEntityType.Span, Properties = spanTextStyle };
        private static readonly TextEntity[] spanText = [spanTextEntity];

        private void SetProgressText(string text)
        {
            // Null clears the label instead of serializing an empty span.
            if (text == null)
            {
                SetProgressTextRaw(null);
                return;
            }

            // Reuses already allocated arrays (instead of allocating new on each call)
            spanTextEntity.Content = text;
            SetProgressFormattedText(spanText);
        }

        /// <summary>
        /// Wraps the given entities in the shared supplementary div and serializes the one-item
        /// array as the progress text JSON.
        /// </summary>
        private void SetProgressFormattedText(IEnumerable<TextEntity> entities)
        {
            // Reuses already allocated arrays (instead of allocating new on each call)
            helpTextEntity.Entities ??= [];
            helpTextEntity.Entities.Clear();
            helpTextEntity.Entities.AddRange(entities);

            var formattedText = helpText.ToJson();
            SetProgressTextRaw(formattedText);
        }

        private void SetProgressTextRaw(string text) => ProgressBarText = text;

        private void SetProgressBarValue(int objectIndex, int totalObjects)
        {
            // A total of 0 or below is treated as 100. Integer division rounds down, so 3 of 8
            // gives 300 / 8 = 37, and an index of 0 or below gives 0.
            if (totalObjects <= 0)
            {
                totalObjects = 100;
            }

            var value = objectIndex <= 0 ? 0 : 100 * objectIndex / totalObjects;
            SetProgressBarValue(value);
        }

        private void SetProgressBarValue(double value) => ProgressBarValue = value;

        /// <summary>
        /// Also clears the stream result status and zeroes the bar; passing false keeps the current
        /// text.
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

        /// <summary>
        /// -1 is the value the progress view treats as indeterminate, as ShowImportProgress also
        /// uses for imports.
        /// </summary>
        private void SetProgressToInfinite() => ProgressBarValue = -1;

        private void SetProgressToZero() => ProgressBarValue = 0;

        private void SetProgressToMax() => ProgressBarValue = 100;
        /// <summary>
        /// Runs after the organization changed. It rebinds the subscription status, stores the
        /// organization in user settings, clears the project and then subscribes to the new
        /// organization's projects. A user-driven change disconnects streaming before the project
        /// is cleared.
        /// </summary>
        private void OnOrganizationIdChanged()
        {
            logger.LogInformation("Organization changed - {OrganizationId}.", organizationId);
            ResubscribeOrganizationStateBindings();
            userSettingsManager.UpdateOrganizationId(organizationId);

            // Captured before clearing, because ProjectId is 0 once the project is null.
            var previousProjectId = ProjectId;
            // OrganizationId is already the new organization here, so without this flag the
            // Project setter would delete the new organization's remembered project when it is
            // cleared.
            suppressProjectSelectionMapClear = true;
            try
            {
                if (userOrganizationChange)
                {
                    // Project should be disconnected before setting it to null.
                    DisconnectStreamingProject();
                }

                ProjectId = 0;
            }
            finally
            {
                suppressProjectSelectionMapClear = false;
            }

            // When no project was selected, clearing may not change Project, so its setter's reset
            // does not run; the coordinators are reset here instead.
            if (previousProjectId == 0)
            {
                geometrySelection?.SetAssetsSyncStatus(ProjectSyncStatus.Synced);
                sheetSelection?.SetAssetsSyncStatus(ProjectSyncStatus.Synced);
                geometrySelection?.Apply(AssetSelectionIntent.NewDraft(changeReason: AssetSelectionChangeReason.UserNewDraft));
                sheetSelection?.Apply(AssetSelectionIntent.NewDraft(changeReason: AssetSelectionChangeReason.UserNewDraft));
            }

            SubscribeToOrganizationProjects();
        }

        private void ResubscribeOrganizationStateBindings()
        {
            // The previous binding is dropped first, so a blocked or empty organization leaves no
            // status subscription behind.
            orgSubscriptionStatusSubscription?.Dispose();
            orgSubscriptionStatusSubscription = null;

            if (noodleViewModel.IsAccessBlocked)
            {
                ShowNoOrganizationAccessBlocked();
                return;
            }

            if (organizationId is { } orgId && orgId != Guid.Empty)
            {
                var state = orgStates.Get(orgId);
                // Later status changes arrive through the subscription, and the current status is
                // applied at once so the panel is correct before the first change.
                orgSubscriptionStatusSubscription = state.Subscribe<SubscriptionStatus>(
                    o => o.SubscriptionStatus,
                    ApplySubscriptionStatus);
                ApplySubscriptionStatus(state.Current.SubscriptionStatus);
            }
            else
            {
                AccessBlockedViewModel?.Hide();
            }
        }

        private async Task EnsureOrganizationsLoaded()
        {
            // Waiting and releasing at once makes this a barrier: it returns only when the
            // parent's organization fetch is not holding the semaphore.
            await noodleViewModel.OrganizationsFetchSemaphore.WaitAsync(noodleViewModel.CancellationToken);
            noodleViewModel.OrganizationsFetchSemaphore.Release();
        }

        private async Task<Guid?> GetDefaultOrganizationId()
        {
            await EnsureOrganizationsLoaded();

            // The organization saved in user settings wins if the user still belongs to it;
            // otherwise the first organization is used, or null when there are none.
            var remoteUserOrgId = await userSettingsManager.FetchLatestOrganizationIdAsync(noodleViewModel.CancellationToken);
            if (remoteUserOrgId.HasValue && noodleViewModel.Organizations.Any(o => o.OrganizationId == remoteUserOrgId.Value))
            {
                logger.LogDebug("Organization {Organization} is read from user settings", remoteUserOrgId);

                return remoteUserOrgId;
            }

            return noodleViewModel.Organizations.FirstOrDefault()?.OrganizationId;
        }

        internal bool IsSelectedSheetSetLegacy()
        {
            // Not legacy when no sheet set is selected or when the selected id is not in
            // SheetSetAssets.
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
        /// Selection is also blocked while the project list is empty.
        /// </summary>
        private void RefreshAllowSelection() =>
            AllowSelection = !Streaming && !Publishing && !streamingProgressInfo.PublishingSheets && Projects.Count > 0;

        private void ApplySubscriptionStatus(SubscriptionStatus status)
        {
            // Any status other than Valid fills the access-blocked view and forces the
            // subscriptionNotValid panel.
            if (status != SubscriptionStatus.Valid)
            {
                AccessBlockedViewModel?.InvalidSubscription(status, noodleViewModel.DesignAppName, coreOptionsMonitor.CurrentValue.HiveEndpoint);
                SetActivePanel("subscriptionNotValid");
                return;
            }

            AccessBlockedViewModel?.Hide();
            // On recovery only the blocked panel is replaced by share; any other panel is left
            // alone.
            if (string.Equals(ActivePanel, "subscriptionNotValid", StringComparison.OrdinalIgnoreCase))
            {
                SetActivePanel("share");
            }
        }

        internal void ShowNoOrganizationAccessBlocked()
        {
            if (AccessBlockedViewModel != null)
            {
                noodleViewModel.ShowNoOrganizationAccessBlocked(AccessBlockedViewModel);
            }
            SetActivePanel("subscriptionNotValid");
        }

        internal void OpenModelInZalsavex(DomainProject selectedProject, Guid assetId)
        {
            logger.LogInformation("Open in Zalsavex - Project {Project}, model {AssetId}.", selectedProject, assetId);
            ProcessUtilities.StartProcess(GetZalsavexLink(selectedProject, assetId));
        }

        /// <summary>
        /// Blocked globally by the parent, or by the current organization's subscription status
        /// when an organization is selected.
        /// </summary>
        private bool IsAccessBlocked() => noodleViewModel.IsAccessBlocked || (organizationId is { } o && o != Guid.Empty && orgStates.Get(o).Current.SubscriptionStatus != SubscriptionStatus.Valid);

        private string GetZalsavexLink(DomainProject selectedProject, Guid assetId)
        {
            // For example, with project id 42 the older form is the root followed by
            // /organization/{org}/project/42, and the Zalsavex 2 form appends /model/{assetId} to
            // a path built from the project Guid.
            var rootUrl = coreOptionsMonitor.CurrentValue.HiveEndpoint;
            // Disconnected or no project opens the service root; Zalsavex 2 links go down to the
            // model using the project Guid, otherwise the project id is used and the asset is not
            // in the link.
            return selectedProject == null || selectedProject.IsDisconnected()
                ? rootUrl
                : coreOptionsMonitor.CurrentValue.IsZalsavex2
                ? $"{rootUrl}/organization/{OrganizationId}/project/{selectedProject.ProjectGuid}/model/{assetId}"
                : $"{rootUrl}/organization/{OrganizationId}/project/{selectedProject.ProjectId}";
        }

        private void SubscribeToOrganizationProjects()
        {
            // The old subscription is always dropped, so with no organization the panel receives
            // no project updates.
            projectsSubscriptionToken?.Dispose();
            projectsSubscriptionToken = null;

            if (!OrganizationId.HasValue || OrganizationId.Value == Guid.Empty)
            {
                return;
            }

            // Hidden while the new organization's projects are loading.
            IsShowNoProjectsMessage = false;

            projectsSubscriptionToken = projectsService.Subscribe(OrganizationId.Value, OnProjectsListUpdated);
        }

        private void RefreshProjects()
        {
            if (!OrganizationId.HasValue || OrganizationId.Value == Guid.Empty)
            {
                return;
            }

            // Uses the User trigger and is not awaited.
            _ = projectsService.TryRefreshAsync(OrganizationId.Value, RefreshTrigger.User);
        }

        private void UpdateAssets()
        {
            if (Project.IsDisconnected())
            {
                return;
            }

            if (Project != null)
            {
                _ = projectAssetsService.TryRefreshAsync(Project, RefreshTrigger.User);
            }
        }

        private void SubscribeToProjectAssets(DomainProject domainProject)
        {
            // Marked Syncing before subscribing, so Activate does not auto-name a draft while the
            // list is loading.
            assetsListSyncStatus = ProjectSyncStatus.Syncing;
            assetsSubscriptionToken = projectAssetsService.Subscribe(domainProject, OnProjectAssetsUpdated);
            _ = projectAssetsService.TryRefreshAsync(domainProject, RefreshTrigger.Subscribe);
        }

        private void DisposeAssetsSubscription()
        {
            assetsSubscriptionToken?.Dispose();
            assetsSubscriptionToken = null;
            // With no subscription the asset status is shown as connected rather than left at a
            // stale state.
            assetsSyncStatusInfo.Connected(noodleViewModel.EnvMode);
        }

        private async Task UpdateBoards()
        {
            // Cancels the previous fetch before starting this one.
            updateBoardCancellationSource?.CancelAndDispose();
            updateBoardCancellationSource = new();
            var cancellationToken = updateBoardCancellationSource.Token;

            if (Project.IsDisconnected())
            {
                Boards = [];
                return;
            }

            try
            {
                syncStatusInfo.Connecting(noodleViewModel.EnvMode);

                // Linked to the parent's token as well, so signing out or shutting down also stops
                // the fetch.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, noodleViewModel.CancellationToken);
                var localCancellationToken = cts.Token;

                const int timeoutSec = 30;
                // Up to 30 seconds per attempt, retried under the parent's RetryPolicy; a null
                // result clears the boards.
                var boards = await TaskUtilities.RunWithRetriesAndTimeout(noodleViewModel.RetryPolicy, TimeSpan.FromSeconds(timeoutSec), FetchBoards, localCancellationToken, logger);
                var result = boards?.ToList();
                syncStatusInfo.Connected(noodleViewModel.EnvMode);

                if (result == null)
                {
                    Boards = [];
                    return;
                }

                lock (updateBoardLock)
                {
                    Boards = result;
                }
            }
            catch (OperationCanceledException)
            {
                // Caller is responsible for cancelling the cancellation token.
            }
            catch (Exception ex) when (!ex.Message.Contains(((int)System.Net.HttpStatusCode.Unauthorized).ToString()))
            {
                syncStatusInfo.Disconnected(noodleViewModel.EnvMode);
                logger.LogError(ex, "There was an error updating the board list.");
            }

            async Task<IEnumerable<DomainBoard>> FetchBoards(CancellationToken c)
            {
                // Reads Project when the fetch runs, not the project at the time of the call; the
                // cancellation above stops the fetch when the project changes.
                return await transport.ListBoards(Project, c);
            }
        }

        private void SubscribeToProjectBoardUpdates(DomainProject domainProject)
        {
            // The board callback refetches the whole board list instead of applying the single
            // changed object.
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

        private void SubscribeToProjectAccessChanges(DomainProject domainProject)
        {
            // No callback is passed; the token is held only so the project's access-change
            // subscription ends with the project.
            projectAccessSubscriptionToken = notifications.SubscribeToProjectAccessChanges(domainProject);
        }

        private void DisposeProjectAccessSubscription()
        {
            projectAccessSubscriptionToken?.Dispose();
            projectAccessSubscriptionToken = null;
        }

        private void OnProjectAssetsUpdated(ProjectAssetsSnapshot snapshot)
        {
            // Snapshots for a project that is no longer selected are dropped.
            if (Project == null || !snapshot.Project.Equals(Project))
            {
                return;
            }

            // The status reaches the coordinators, the status display and AllowSelection before
            // the list is handled, even for Syncing snapshots.
            assetsListSyncStatus = snapshot.Status;
            geometrySelection?.SetAssetsSyncStatus(snapshot.Status);
            sheetSelection?.SetAssetsSyncStatus(snapshot.Status);

            UpdateAssetsSyncStatus(snapshot.Status);
            RefreshAllowSelection();

            if (snapshot.Status == ProjectSyncStatus.Syncing)
            {
                return;
            }

            // Only a Synced snapshot replaces the asset lists; an Error snapshot keeps the
            // previous lists and calls OnAssetsListSyncFailed.
            if (snapshot.Status == ProjectSyncStatus.Synced)
            {
                logger.LogInformation("Assets updated for project {Project} via ProjectAssetsService, processing...", snapshot.Project);
                ProcessAssets(snapshot.Assets);
                OnAssetsListReady();
                return;
            }

            if (snapshot.Status == ProjectSyncStatus.Error)
            {
                OnAssetsListSyncFailed();
            }
        }

        protected bool IsAssetsListSyncing => assetsListSyncStatus == ProjectSyncStatus.Syncing;

        /// <summary>
        /// Called after the assets list reaches a synced state. Override for subclass-specific logic.
        /// </summary>
        protected virtual void OnAssetsListReady()
        {
        }

        /// <summary>
        /// Called when the assets list load fails. Override for subclass-specific logic.
        /// </summary>
        protected virtual void OnAssetsListSyncFailed()
        {
        }

        private void UpdateAssetsSyncStatus(ProjectSyncStatus status) => ApplySyncStatus(assetsSyncStatusInfo, status);

        private void UpdateImportAssetsSyncStatus(ProjectSyncStatus status) => ApplySyncStatus(importAssetsSyncStatusInfo, status);

        /// <summary>
        /// Syncing shows connecting, Synced shows connected and Error shows disconnected; any other
        /// status leaves the display unchanged.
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
                case ProjectSyncStatus.Error:
                    statusInfo.Disconnected(noodleViewModel.EnvMode);
                    break;
                default:
                    break;
            }
        }

        private static (IEnumerable<DomainThreeDModelDynamicAsset> geometryAssets, IEnumerable<DomainThreeDModelDynamicAsset> sheetSetAssets) FilterAssets(
            IEnumerable<DomainThreeDModelDynamicAsset> assets)
        {
            // Both filters drop hidden and unnamed assets. They are deferred queries, so each
            // ToList runs the filter again.
            var geometryAssets = assets.Where(a => !a.IsHidden && a.IsGeometryAsset() && !string.IsNullOrWhiteSpace(a.Name));
            var sheetSetAssets = assets.Where(a => !a.IsHidden && a.IsSheetSetAsset() && !string.IsNullOrWhiteSpace(a.Name));
            return (geometryAssets, sheetSetAssets);
        }

        private void UpdateAssetCollections((IEnumerable<DomainThreeDModelDynamicAsset> geometryAssets, IEnumerable<DomainThreeDModelDynamicAsset> sheetSetAssets) filteredAssets)
        {
            GeometryAssets = filteredAssets.geometryAssets.ToList();
            SheetSetAssets = filteredAssets.sheetSetAssets.ToList();
        }

        private void ApplyGeometrySelectionIntent(ChangeAssetCommandParameter parameter)
        {
            if (parameter == null || geometrySelection == null)
            {
                return;
            }

            // An empty id means a new draft with the given name; any other id selects that
            // existing asset.
            if (parameter.Id == Guid.Empty)
            {
                geometrySelection.Apply(AssetSelectionIntent.NewDraft(parameter.Name, AssetSelectionChangeReason.UserNewDraft));
                return;
            }

            geometrySelection.Apply(AssetSelectionIntent.SelectExisting(parameter.Id, parameter.Name));
        }

        private void ApplySheetSelectionIntent(ChangeAssetCommandParameter parameter)
        {
            if (parameter == null || sheetSelection == null)
            {
                return;
            }

            if (parameter.Id == Guid.Empty)
            {
                sheetSelection.Apply(AssetSelectionIntent.NewDraft(parameter.Name, AssetSelectionChangeReason.UserNewDraft));
                return;
            }

            sheetSelection.Apply(AssetSelectionIntent.SelectExisting(parameter.Id, parameter.Name));
        }

        private void OnGeometrySelectionChangedFromCoordinator(object sender, AssetSelectionSnapshot snapshot)
        {
            // A new AssetViewModel is built from each snapshot, and the setter moves the rename
            // handler to it.
            IsNewGeometryAssetInProgress = snapshot.IsNewDraftInProgress;
            GeometryAsset = new AssetViewModel(new DomainThreeDModelDynamicAsset { ObjectId = snapshot.Id, Name = snapshot.Name });
        }

        private void OnSheetSelectionChangedFromCoordinator(object sender, AssetSelectionSnapshot snapshot)
        {
            IsNewSheetAssetInProgress = snapshot.IsNewDraftInProgress;
            SheetSetAsset = new AssetViewModel(new DomainThreeDModelDynamicAsset { ObjectId = snapshot.Id, Name = snapshot.Name });
        }

        private void CancelNewAssetDraft(string assetType)
        {
            switch (assetType)
            {
                case "3D":
                    // A UserCancelledNew intent with an empty id ends the draft; unknown type
                    // strings are ignored.
                    geometrySelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.UserCancelledNew, Guid.Empty));
                    break;
                case "Sheet":
                    sheetSelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.UserCancelledNew, Guid.Empty));
                    break;
                default:
                    break;
            }
        }

        private void ProcessAssets(IEnumerable<DomainThreeDModelDynamicAsset> assets)
        {
            try
            {
                var filteredAssets = FilterAssets(assets);
                // The coordinators reconcile against the filtered lists before the bound
                // collections are replaced; DocumentId is passed with the lists.
                geometrySelection?.ReconcileWithBackendAssets(filteredAssets.geometryAssets.ToList(), DocumentId);
                sheetSelection?.ReconcileWithBackendAssets(filteredAssets.sheetSetAssets.ToList(), DocumentId);
                UpdateAssetCollections(filteredAssets);
            }
            catch (Exception ex)
            {
                // Failures are logged and leave the previous collections in place.
                logger.LogError(ex, "There was an error processing the assets list.");
            }
        }

        protected DomainProject ResolveProjectFromList(DomainProject selected)
        {
            // Null and disconnected projects are returned as they are; otherwise the equal
            // instance from Projects is preferred, falling back to the argument.
            if (selected == null || selected.IsDisconnected())
            {
                return selected;
            }

            var fromList = Projects.FirstOrDefault(p => p.Equals(selected));
            return fromList ?? selected;
        }

        private static IEnumerable<DomainProject> EnsureNoneProjectOption(IEnumerable<DomainProject> projects)
        {
            // A list that already has a ProjectId 0 entry is returned unchanged; otherwise the
            // None entry is put first.
            if (projects.Any(p => p.ProjectId == 0))
            {
                return projects;
            }

            var noneOption = new DomainProject
            {
                ProjectId = 0,
                ProjectName = NoneProjectName
            };

            return projects.Prepend(noneOption);
        }

        private bool ShouldShowConnectionLostMessage() =>
            isConnectionLostDuringStreaming && !hasPublishedAfterReconnect;

        #region Event Handling

        private void OnStreamStarting(object sender, EventArgs<ConversionType> e)
        {
            // Each stream starts from clean counters and no result status, with an indeterminate
            // bar until counts arrive.
            streamingProgressInfo.Reset();
            hasPublishedAfterReconnect = false;
            StreamResultStatus = StreamResultStatus.None;
            SetProgressText(UIStrings.StreamingProgress_StreamStarting);
            SetProgressToInfinite();

            if (e.Value == ConversionType.Sheets)
            {
                PublishingSheets = true;
            }
        }

        private void OnStreamFinished(object sender, EventArgs<ConversionType> e)
        {
            // A connection loss with no successful publish since keeps the connection-lost
            // message. A cancelled stream that published nothing clears the bar. Otherwise the
            // result is built with the asset name that matches the stream type.
            if (ShouldShowConnectionLostMessage())
            {
                ShowConnectionLostDuringStreaming();
            }
            else if (streamingProgressInfo.Canceled && !hasPublishedAfterReconnect
                && !streamingProgressInfo.PublishedObjects && !streamingProgressInfo.PublishedSheets)
            {
                ResetProgressBar();
            }
            else
            {
                var name = e.Value == ConversionType.Sheets ? SheetSetAsset.Name : GeometryAsset.Name;
                var streamResult = streamingProgressInfo.CreateStreamResult(name, ProjectName);
                SetProgressFormattedText(streamResult.Message);
                StreamResultStatus = streamResult.Status;
            }

            if (e.Value == ConversionType.Sheets)
            {
                PublishingSheets = false;
            }
        }

        private void OnStreamCanceled(object sender, EventArgs<ConversionType> e)
        {
            // Only marks cancellation; OnStreamFinished decides what to show.
            streamingProgressInfo.Canceled = true;
            if (e.Value == ConversionType.Sheets)
            {
                PublishingSheets = false;
            }
        }

        /// <summary>
        /// Extraction starts at 0 and finishes at ViewsCount of ViewsCount, which fills the bar.
        /// </summary>
        private void OnAnnotationExtractionStarted(object sender, AnnotationExtractionStartedEventArgs e) => ShowAnnotationExtractionProgress(0, e.ViewsCount);

        private void OnAnnotationExtracted(object sender, AnnotationExtractedEventArgs e) => ShowAnnotationExtractionProgress(e.Index, e.ViewsCount);

        private void OnAnnotationExtractionFinished(object sender, AnnotationExtractionFinishedEventArgs e) => ShowAnnotationExtractionProgress(e.ViewsCount, e.ViewsCount);

        private void OnConversionStarted(object sender, ConversionStartedEventArgs e)
        {
            // Stores the totals that later ShowConversionProgress calls divide by, then shows 1 of
            // the count.
            streamingProgressInfo.ConversionsCount = e.ConversionsQuantity;

            switch (e.ConversionType)
            {
                case ConversionType.General:
                    streamingProgressInfo.ConvertObjectsCount = e.ObjectQuantity;
                    break;
                case ConversionType.Sheets:
                    streamingProgressInfo.ConvertSheetsCount = e.ObjectQuantity;
                    break;
            }

            ShowConversionProgress(1, 1, e.ConversionType);
        }

        private void OnObjectToConvertCountUpdated(object sender, ObjectsToConvertUpdatedEventArgs e)
        {
            // The totals can change during conversion, and the new ones are used from this call
            // onward.
            streamingProgressInfo.ConversionsCount = e.NewConversionsQuantity;
            if (e.ConversionType == ConversionType.General)
            {
                streamingProgressInfo.ConvertObjectsCount = e.NewObjectsQuantity;
            }
            else
            {
                streamingProgressInfo.ConvertSheetsCount = e.NewObjectsQuantity;
            }

            ShowConversionProgress(e.Index, e.ObjectIndex, e.ConversionType);
        }

        private void OnObjectConverted(object sender, ObjectConvertedEventArgs e) => ShowConversionProgress(e.ConversionIndex, e.Index, e.ConversionType);

        private void OnConversionFinished(object sender, ConversionFinishedEventArgs e)
        {
            // The bar is filled and the error and warning counts are kept for the result message;
            // for sheets only errors are kept.
            SetProgressToMax();

            switch (e.ConversionType)
            {
                case ConversionType.General:
                    streamingProgressInfo.FailedToConvertCount = e.Errors;
                    streamingProgressInfo.WarningConversionCount = e.Warnings;
                    break;
                case ConversionType.Sheets:
                    streamingProgressInfo.FailedToConvertSheetsCount = e.Errors;
                    break;
            }
        }

        private void OnRepresentationsPublishStarted(object sender, ReprsPublishStartedEventArgs e)
        {
            // The count is stored for OnRepresentationPublished, which reports against it.
            streamingProgressInfo.RepresentationsCount = e.Quantity;

            SetProgressText(string.Format(UIStrings.StreamingProgress_PublishingRepresentations, 1, e.Quantity));
            ShowPublishProgress(1, e.Quantity);
        }

        private void OnRepresentationsRequesting(object sender, ReprsRequestingEventArgs e) => SetProgressText(string.Format(UIStrings.StreamingProgress_PublishingRepresentations, 1, e.Quantity));

        private void OnRepresentationPublished(object sender, ReprPublishedEventArgs e)
        {
            // A representation error counts as a failed sheet publish.
            if (e.ConversionStatus == ConversionStatus.Error)
            {
                streamingProgressInfo.FailedToPublishSheetsCount++;
            }

            // Index is zero-based, so the first published representation shows as 1.
            var index = e.Index + 1;
            SetProgressText(string.Format(UIStrings.StreamingProgress_PublishingRepresentations, index, streamingProgressInfo.RepresentationsCount));
            ShowPublishProgress(index, streamingProgressInfo.RepresentationsCount);
        }

        private void OnRepresentationsPublishFinished(object sender, ReprsPublishFinishedEventArgs e)
        {
            if (e.ConversionStatus == ConversionStatus.Success)
            {
                // Only a successful finish marks representations as published; the bar is filled
                // either way.
                streamingProgressInfo.PublishedRepresentations = true;
            }

            SetProgressToMax();
        }

        private void OnPublishingStarted(object sender, PublishStartedEventArgs e)
        {
            // Stores the count that OnChangesetPublished later reports against, and starts the
            // text at 1 of the count.
            var conversionTypeString = string.Empty;
            switch (e.ConversionType)
            {
                case ConversionType.General:
                    conversionTypeString = UIStrings.StreamingProgress_PublishingElements;
                    streamingProgressInfo.PublishObjectsCount = e.ObjectQuantity;
                    break;
                case ConversionType.Sheets:
                    conversionTypeString = UIStrings.StreamingProgress_PublishingSheets;
                    streamingProgressInfo.PublishSheetsCount = e.ObjectQuantity;
                    break;
            }

            // A quantity below 1 uses a fixed text without numbers.
            conversionTypeString = e.ObjectQuantity >= 1
               ? string.Format(conversionTypeString, 1, e.ObjectQuantity)
               : UIStrings.StreamingProgress_PublishingElementsNoObjects;

            SetProgressText(conversionTypeString);
            ShowPublishProgress(1, e.ObjectQuantity);
        }

        private void OnChangesetPublished(object sender, ChangesetPublishedEventArgs e)
        {

            var conversionTypeString = string.Empty;
            int changesetCount;

            switch (e.ConversionType)
            {
                case ConversionType.General:
                    conversionTypeString = UIStrings.StreamingProgress_PublishingElements;
                    changesetCount = streamingProgressInfo.PublishObjectsCount;
                    break;
                case ConversionType.Sheets:
                    conversionTypeString = UIStrings.StreamingProgress_PublishingSheets;
                    changesetCount = streamingProgressInfo.PublishSheetsCount;
                    break;
                default:
                    // Any other conversion type uses the object count, with an empty text format.
                    changesetCount = streamingProgressInfo.PublishObjectsCount;
                    break;
            }

            conversionTypeString = string.Format(conversionTypeString, e.Count, changesetCount);
            SetProgressText(conversionTypeString);
            ShowPublishProgress(e.Count, changesetCount);
        }

        private void OnPublishingFinished(object sender, PublishFinishedEventArgs e)
        {
            // While the connection is lost, error results are ignored so the connection-lost
            // message is not replaced by a failure.
            if (isConnectionLostDuringStreaming && e.ConversionStatus == ConversionStatus.Error)
            {
                return;
            }

            switch (e.ConversionStatus)
            {
                case ConversionStatus.Success:
                    streamingProgressInfo.Error = false;
                    // A success after a connection loss lets OnStreamFinished show the result
                    // instead of the connection-lost message.
                    if (isConnectionLostDuringStreaming)
                    {
                        hasPublishedAfterReconnect = true;
                    }
                    switch (e.ConversionType)
                    {
                        case ConversionType.General:
                            streamingProgressInfo.PublishedObjects = true;
                            // After a successful publish the project asset list is refreshed so
                            // the new asset appears.
                            RequestProjectAssetsRefresh();
                            break;
                        case ConversionType.Sheets:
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

        private void OnBoardUpdated(DomainObject boardObject)
        {
            logger.LogInformation("Boards list was updated, updating...");
            // The returned task is not awaited; UpdateBoards handles its own cancellation and
            // errors.
            UpdateBoards();
        }

        private void OnObjectDeleted(DomainDeletedObject deletedObject)
        {
            logger.LogDebug("OnObjectDeleted was called.");
            // A 3D model deletion is checked against both the geometry and the sheet set
            // selection; a sheet set deletion only against the sheet set.
            if (deletedObject.DeletedObjectType == (uint)ResourceType.ThreeDModelDynamic)
            {
                if (GeometryAsset.ObjectId == deletedObject.ObjectId)
                {
                    logger.LogWarning("A currently selected geometry asset {AssetId} was deleted (Streaming = {IsStreaming}, Publishing = {IsPublishing}).", deletedObject.ObjectId, Streaming, Publishing);
                    // The deletion message is sent before the coordinator clears the selection, so
                    // it still carries the asset's name.
                    Messenger.Send(new GeometryAssetDeletedMessage(
                        GeometryAsset.Name, deletedObject.ObjectId));
                    geometrySelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.AssetDeleted, deletedObject.ObjectId));
                }

                if (SheetSetAsset.ObjectId == deletedObject.ObjectId)
                {
                    logger.LogWarning("A currently selected sheet set asset {AssetId} was deleted (PublishingSheets = {IsPublishingSheets}).", deletedObject.ObjectId, PublishingSheets);
                    Messenger.Send(new SheetSetAssetDeletedMessage(
                        SheetSetAsset.Name, deletedObject.ObjectId));
                    sheetSelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.AssetDeleted, deletedObject.ObjectId));
                }
            }
            else if (deletedObject.DeletedObjectType == (uint)ResourceType.SheetSetDynamic)
            {
                if (SheetSetAsset.ObjectId == deletedObject.ObjectId)
                {
                    logger.LogWarning("A currently selected sheet set asset {AssetId} was deleted (PublishingSheets = {IsPublishingSheets}).", deletedObject.ObjectId, PublishingSheets);
                    Messenger.Send(new SheetSetAssetDeletedMessage(
                        SheetSetAsset.Name, deletedObject.ObjectId));
                    sheetSelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.AssetDeleted, deletedObject.ObjectId));
                }
            }
            else if (deletedObject.DeletedObjectType == (uint)ResourceType.Board && Boards.Any(b => b.ObjectId == deletedObject.ObjectId))
            {
                logger.LogInformation("A board {BoardId} was deleted, updating board list for comment sources...", deletedObject.ObjectId);
                UpdateBoards();
            }
        }

        private void TryRestoreSavedProjectSelection(ProjectsSnapshot snapshot)
        {
            // A connected project already selected is never replaced by the remembered one.
            if (Project != null && !Project.IsDisconnected())
            {
                return;
            }

            if (!trackedProjectsByOrg.TryGetValue(snapshot.OrganizationId, out var trackedProject) ||
                trackedProject.IsDisconnected())
            {
                return;
            }

            var resolvedProject = ResolveProjectFromList(trackedProject);
            // The remembered project is restored only if it is connected and present in the new
            // snapshot; it goes through ChangeProjectCommand when that command can execute.
            if (resolvedProject?.IsDisconnected() == true ||
                !snapshot.Projects.Any(p => p.Equals(resolvedProject)))
            {
                return;
            }

            logger.LogDebug("Restoring saved project {Project} for organization {OrganizationId}.", resolvedProject, snapshot.OrganizationId);
            ChangeProjectCommand?.ExecuteIfCan(new ChangeProjectCommandParameter(resolvedProject));
        }

        private void OnAssetPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only name changes matter; they become UserRenamed intents for the matching
            // coordinator, and the asset property is notified again so bindings refresh.
            if (sender == GeometryAsset)
            {
                if (e.PropertyName == nameof(AssetViewModel.Name))
                {
                    geometrySelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.UserRenamed, GeometryAsset.ObjectId, GeometryAsset.Name));
                    OnChanged(nameof(GeometryAsset));
                }
            }
            else if (sender == SheetSetAsset)
            {
                if (e.PropertyName == nameof(AssetViewModel.Name))
                {
                    sheetSelection?.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.UserRenamed, SheetSetAsset.ObjectId, SheetSetAsset.Name));
                    OnChanged(nameof(SheetSetAsset));
                }
            }
        }
        #endregion
    }
}
