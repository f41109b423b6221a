/*
 * Backs a plugin panel where the user picks an organization, project, board, geometry asset and
 * sheet-set asset, and shows progress for streaming and publishing. Changing a selection sets off
 * the next step: a new organization refreshes projects, and a new project resets the board and
 * asset choices and reloads boards and assets. Boards come straight from the transport with
 * retries and a timeout. Projects and assets come from shared sync managers keyed by organization
 * or project id, whose results return through static PluginEvents handlers. Stream progress
 * reporter events feed a shared StreamingProgressInfo and two progress bars, General and Sheets,
 * whose text is serialized styled JSON. Dispose releases the sync manager registrations and every
 * event subscription made by the constructor.
 */
#nullable disable

using Almetia.Core.Model.Assets;
using Almetia.Core.Model.Helpers;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Model;
using Almetia.Core.Serialization.Json.Streaming.Constants;
using Almetia.Core.Serialization.Json.Streaming;
using Almetia.UserManagement.Common.Model;
using GH_IO.Serialization;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Events;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Threading;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.UI.Commands;
using Zalsavex.Plugin.Core.UI.Messaging;
using Zalsavex.Plugin.Core.UI.Text;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Resources;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.ComponentModel;
using Microsoft.Extensions.Options;

namespace Zalsavex.Plugin.Core.UI.ViewModels
{
  /// <summary>
  /// Starts nothing on its own beyond event subscriptions; Activate or setting OrganizationId
  /// starts the load chain, and Dispose must be called to detach from the static PluginEvents and
  /// the reporter.
  /// </summary>
  public class NoodleProjectViewModel : NotifyPropertyChangedBase, IDisposable
  {
    protected readonly ILogger logger;
    protected readonly ITransport transport;
    private readonly NoodleViewModel noodleViewModel;
    private readonly IUserSettingsSyncManager userSettingsManager;
    private readonly IStreamProgressReporter streamProgressReporter;
    private readonly SyncStatusInfoViewModel syncStatusInfo;
    private readonly SyncStatusInfoViewModel assetsSyncStatusInfo;
    /// <summary>
    /// Serializes the part of UpdateBoards that inserts the library board and picks the active
    /// board, because that code can resume on a thread-pool thread after ConfigureAwait(false).
    /// </summary>
    private readonly object updateBoardLock = new object();
    /// <summary>
    /// Collects counts and success flags across one stream run; OnStreamStarting resets it and
    /// OnStreamFinished turns it into the result message.
    /// </summary>
    private readonly StreamingProgressInfo streamingProgressInfo = new StreamingProgressInfo();
    /// <summary>
    /// Remembers the last project id chosen per organization; the ProjectId setter writes it and
    /// OnProjectsUpdated sets it to 0 when that project disappears from the server list.
    /// </summary>
    private readonly Dictionary<Guid, long> projectIdMap = new Dictionary<Guid, long>();
    private Guid? organizationId;
    private ObservableCollection<Project> projects = new ObservableCollection<Project>();
    private long projectId;
    private string projectName;
    private string assetName;
    private string sheetSetAssetName;
    private List<ThreeDModelDynamicAsset> geometryAssets = new List<ThreeDModelDynamicAsset>();
    private List<ThreeDModelDynamicAsset> sheetSetAssets = new List<ThreeDModelDynamicAsset>();
    private Guid? boardId;
    private IEnumerable<Board> boards = Enumerable.Empty<Board>();
    private bool streaming;
    private bool publishing;
    private bool publishingSheets;
    private bool allowSelection = true;
    private double progressBarValue;
    private double sheetsProgressBarValue;
    private AssetViewModel geometryAssetViewModel = new AssetViewModel();
    private AssetViewModel sheetSetAssetViewModel = new AssetViewModel();
    private string progressBarText = string.Empty;
    private string sheetsProgressBarText = string.Empty;
    private IEnumerable<AlmetiaComment> comments = Enumerable.Empty<AlmetiaComment>();
    /// <summary>
    /// These text entities are static, so every instance writes into the same objects before
    /// serializing them into progress text.
    /// </summary>
    private static readonly StyleProps helpTextStyle = new StyleProps { Color = "supplementary" };
    private static readonly TextEntity helpTextEntity = new TextEntity { Type = TextEntityType.Div, Properties = helpTextStyle };
    private static readonly TextEntity[] helpText = { helpTextEntity };
    private static readonly TextEntity spanTextEntity = new TextEntity { Type = TextEntityType.Span };
    private static readonly TextEntity[] spanText = { spanTextEntity };
    private bool isShowSaveRecommendedStatus;
    private bool isShowNoProjectsMessage;
    private bool isEditGeometryAssetInProgress;
    private bool isEditSheetAssetInProgress;
    /// <summary>
    /// Replaced on each UpdateBoards call after the previous source is cancelled, so only the
    /// newest board request can finish.
    /// </summary>
    private CancellationTokenSource updateBoardCancellationSource;

    public Guid? OrganizationId
    {
      get => organizationId;
      set
      {
        var oldId = organizationId;
        // The old id is released only when the value really changes, so setting the same
        // organization again keeps the existing ProjectsSyncManager registration.
        if (SetProperty(ref organizationId, value))
        {
          if (oldId is { } id)
          {
            ProjectsSyncManager.Release(id, this);
          }
          // Persists the id, clears the edit flags and starts a project refresh for the new
          // organization.
          OnOrganizationIdChanged();
        }
      }
    }

    public ObservableCollection<Project> Projects
    {
      get => projects;
      set
      {
        // A new project list can change which boards apply, so boards are reloaded on every
        // replacement.
        if (SetProperty(ref projects, value))
        {
          UpdateBoards();
        }
      }
    }

    public List<ThreeDModelDynamicAsset> GeometryAssets
    {
      get => geometryAssets;
      set => SetProperty(ref geometryAssets, value);
    }

    public List<ThreeDModelDynamicAsset> SheetSetAssets
    {
      get => sheetSetAssets;
      set => SetProperty(ref sheetSetAssets, value);
    }

    public IEnumerable<Board> Boards
    {
      get => boards;
      set => SetProperty(ref boards, value);
    }

    public long ProjectId
    {
      get => projectId;
      set
      {
        var oldProjectId = projectId;
        // Order matters: board, comments, edit flags, asset selections, asset lists and progress
        // bars are cleared before boards are reloaded and the old project's asset sync is swapped
        // for the new one's.
        if (SetProperty(ref projectId, value))
        {
          // Update the organization<->projectId mapping
          if (OrganizationId != null && OrganizationId != Guid.Empty)
          {
            projectIdMap[OrganizationId!.Value] = projectId;
          }

          // default is null here; the BoardId setter also clears comments and progress bars.
          BoardId = default;
          Comments = Enumerable.Empty<AlmetiaComment>();
          IsEditGeometryAssetInProgress = false;
          IsEditSheetAssetInProgress = false;
          // Assigning a fresh AssetViewModel runs ExecuteChangeGeometryAsset, so the change
          // command sees an empty id for the new project.
          GeometryAsset = new AssetViewModel();
          SheetSetAsset = new AssetViewModel();

          GeometryAssets = new List<ThreeDModelDynamicAsset>();
          SheetSetAssets = new List<ThreeDModelDynamicAsset>();
          ResetProgressBars();
          UpdateBoards();
          // Drops this view model from the old project's asset sync before UpdateAssets registers
          // it with the new project's sync.
          AssetsSyncManager.Release(oldProjectId, this);
          UpdateAssets();
        }
      }
    }

    public string ProjectName
    {
      get => projectName;
      set => SetProperty(ref projectName, value);
    }

    public AssetViewModel GeometryAsset
    {
      get => geometryAssetViewModel;
      private set
      {
        var oldval = geometryAssetViewModel;

        // The PropertyChanged handler moves from the old view model to the new one, so later edits
        // made inside the asset re-run the change command; the command also runs once right away
        // for the new asset.
        if (SetProperty(ref geometryAssetViewModel, value))
        {
          if (oldval != null) oldval.PropertyChanged -= OnAssetPropertyChanged;
          geometryAssetViewModel.PropertyChanged += OnAssetPropertyChanged;
          ExecuteChangeGeometryAsset();
        }
      }
    }

    public AssetViewModel SheetSetAsset
    {
      get => sheetSetAssetViewModel;
      private set
      {
        var oldval = sheetSetAssetViewModel;

        if (SetProperty(ref sheetSetAssetViewModel, value))
        {
          if (oldval != null) oldval.PropertyChanged -= OnAssetPropertyChanged;
          sheetSetAssetViewModel.PropertyChanged += OnAssetPropertyChanged;
          ExecuteChangeSheetSetAsset();
        }
      }
    }

    public string AssetName
    {
      get => assetName;
      set
      {
        // Writes the name into the selected asset, with null turned into an empty string.
        if (SetProperty(ref assetName, value))
        {
          GeometryAsset.Name = assetName ?? String.Empty;
        }
      }
    }

    public string SheetSetAssetName
    {
      get => sheetSetAssetName;
      set
      {
        if (SetProperty(ref sheetSetAssetName, value))
        {
          SheetSetAsset.Name = sheetSetAssetName ?? String.Empty;
        }
      }
    }

    public Guid? BoardId
    {
      get => boardId;
      set
      {
        // A different board invalidates the shown comments and progress.
        if (SetProperty(ref boardId, value))
        {
          Comments = Enumerable.Empty<AlmetiaComment>();
          ResetProgressBars();
        }
      }
    }

    public bool Streaming
    {
      get => streaming;
      set
      {
        if (SetProperty(ref streaming, value))
        {
          // Clears both text and value of the General bar whenever streaming starts or stops.
          ResetProgressBar(ConversionType.General);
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
          // Text is cleared only when publishing turns on; when it turns off (false), the last
          // message such as the result summary stays and only the bar value drops to 0.
          ResetProgressBar(ConversionType.General, publishing);
          RefreshAllowSelection();
        }
      }
    }

    public bool PublishingSheets
    {
      get => publishingSheets;
      set
      {
        // Copied to streamingProgressInfo before the change check, even when unchanged, because
        // RefreshAllowSelection reads this copy and not the field.
        streamingProgressInfo.PublishingSheets = value;
        if (SetProperty(ref publishingSheets, value))
        {
          RefreshAllowSelection();
        }
      }
    }

    // Gets or sets a value indicating whether the plugin is ready for a stream operation that requires selection.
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

    public double SheetsProgressBarValue
    {
      get => sheetsProgressBarValue;
      set => SetProperty(ref sheetsProgressBarValue, value);
    }

    public string ProgressBarText
    {
      get => progressBarText;
      set => SetProperty(ref progressBarText, value);
    }

    public string SheetsProgressBarText
    {
      get => sheetsProgressBarText;
      set => SetProperty(ref sheetsProgressBarText, value);
    }

    public IEnumerable<AlmetiaComment> Comments
    {
      get => comments;
      set => SetProperty(ref comments, value);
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

    public bool IsEditGeometryAssetInProgress
    {
      get => isEditGeometryAssetInProgress;
      set => SetProperty(ref isEditGeometryAssetInProgress, value);
    }

    public bool IsEditSheetAssetInProgress
    {
      get => isEditSheetAssetInProgress;
      set => SetProperty(ref isEditSheetAssetInProgress, value);
    }

    public SyncStatusInfoViewModel SyncStatusInfo => syncStatusInfo;
    public SyncStatusInfoViewModel AssetsSyncStatusInfo => assetsSyncStatusInfo;
    public bool AnyStreamPublishInProgress => Streaming || Publishing || PublishingSheets;
    /// <summary>
    /// Passes straight through to the parent NoodleViewModel; no change notification is raised
    /// here.
    /// </summary>
    public bool ShowEditViewSheetSetsHelp
    {
      get => noodleViewModel.ShowEditViewSheetSetsHelp;
      set => noodleViewModel.ShowEditViewSheetSetsHelp = value;
    }

    #region Commands Properties

    /// <summary>
    /// Only the open, help, asset-change and refresh commands are assigned in this class; the
    /// others are set from outside, and every call to them here goes through ?. so an unassigned
    /// command is skipped.
    /// </summary>
    public ICommand ChangeProjectCommand { get; set; }
    public ICommand ChangeBoardCommand { get; set; }
    public ICommand ChangeStreamingCommand { get; set; }
    public ICommand ChangePublishingCommand { get; set; }
    public ICommand OpenHelpRevit3dCommand { get; set; }
    public ICommand OpenHelpRevitSheetsCommand { get; set; }
    public ICommand ChangePublishingSheetsCommand { get; set; }
    public ICommand EditRevit3dViewCommand { get; set; }
    public ICommand EditRevitSheetSetCommand { get; set; }
    public ICommand DisconnectProjectCommand { get; set; }
    public ICommand OpenInZalsavexCommand { get; set; }
    public ICommand PlaceCommentCommand { get; set; }
    public ICommand SelectCommentCommand { get; set; }
    public ICommand CancelCommand { get; set; }
    public ICommand PublishNewGeometryAssetCommand { get; set; }
    public ICommand ChangeGeometryAssetCommand { get; set; }
    public ICommand PublishNewSheetAssetCommand { get; set; }
    public ICommand ChangeSheetAssetCommand { get; set; }
    public ICommand RefreshRemoteCommand { get; set; }

    #endregion

    public NoodleProjectViewModel
    (
      NoodleViewModel noodleViewModel,
      IStreamProgressReporter streamProgressReporter,
      IUserSettingsSyncManager userSettingsManager,
      ITransport transport,
      ILogger logger
    )
    {
      this.noodleViewModel = noodleViewModel;
      this.streamProgressReporter = streamProgressReporter;
      this.userSettingsManager = userSettingsManager;
      this.transport = transport;
      this.logger = logger;

      // Projects/boards and assets each get their own connection status view model with a new
      // random id.
      syncStatusInfo = new SyncStatusInfoViewModel(Guid.NewGuid());
      assetsSyncStatusInfo = new SyncStatusInfoViewModel(Guid.NewGuid());

      OpenInZalsavexCommand = new RelayCommand(() => ProcessUtilities.StartProcess(GetZalsavexLink()));
      OpenHelpRevit3dCommand = new RelayCommand(() => ProcessUtilities.StartProcess("https://help.autodesk.com/view/RVT/2024/ENU/?guid=GUID-B3354433-8ED8-4DA7-8078-C2514195BEB5"));
      OpenHelpRevitSheetsCommand = new RelayCommand(() => ProcessUtilities.StartProcess("https://help.autodesk.com/view/RVT/2024/ENU/?guid=GUID-C9D5E601-C402-41A4-8521-4233EC8B03D3"));

      // ExecuteChangeGeometryAsset feeds this command the asset's current name and id, so by
      // default it writes those values back into GeometryAsset; the canExecute check rejects a
      // null parameter.
      ChangeGeometryAssetCommand = new RelayCommand<ChangeAssetCommandParameter>(p =>
      {
        GeometryAsset.ObjectId = p.Id;
        GeometryAsset.Name = p.Name;
      }, p => p != null);


      ChangeSheetAssetCommand = new RelayCommand<ChangeAssetCommandParameter>(p =>
      {
        SheetSetAsset.ObjectId = p.Id;
        SheetSetAsset.Name = p.Name;
      }, p => p != null);

      // Manual refresh restarts the organization's project sync and the current project's asset
      // sync; boards reload once the new project list is set.
      RefreshRemoteCommand = new RelayCommand(() =>
      {
        RefreshProjects();
        UpdateAssets();
      });

      // Subscriptions are made last, so no event handler runs before the fields and commands above
      // exist.
      SubscribeProgressEvents();
      SubscribePluginEvents();
    }

    public void Dispose()
    {
      // Releases the current project's asset sync even when ProjectId is 0, then the
      // organization's project sync if one is set.
      AssetsSyncManager.Release(ProjectId, this);
      if (OrganizationId.HasValue)
      {
        ProjectsSyncManager.Release(OrganizationId.Value, this);
      }
      if (GeometryAsset != null) GeometryAsset.PropertyChanged -= OnAssetPropertyChanged;
      if (SheetSetAsset != null) SheetSetAsset.PropertyChanged -= OnAssetPropertyChanged;
      // PluginEvents is static, so without these calls the static events would keep this instance
      // reachable and its handlers running.
      UnsubscribeProgressEvents();
      UnsubscribePluginEvents();
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The returned task is not awaited; errors from UpdateOrganization stay inside that task.
    /// </summary>
    internal void Activate() => UpdateOrganization();

    internal async Task UpdateOrganization()
    {
      // An organization that is no longer in the parent's list is dropped, so a default can be
      // picked below.
      if (OrganizationId != null && OrganizationId != Guid.Empty)
      {
        if (!noodleViewModel.Organizations.Any(o => o.OrganizationId == OrganizationId!.Value))
        {
          ProjectsSyncManager.Release(OrganizationId!.Value, this);
          OrganizationId = null;
        }
      }
      if (OrganizationId == null)
      {
        // Runs when there was no organization and when the one above was dropped; the setter then
        // refreshes projects.
        OrganizationId = await GetDefaultOrganizationId();
      }
    }

    public void SetGeometryAsset(Guid assetId, string assetName)
    {
      // Reuses the loaded asset with that id if there is one, otherwise builds a placeholder from
      // the given id and name; assigning a new view model runs the change command.
      GeometryAsset = new(
        GeometryAssets.FirstOrDefault(a => a.ObjectId == assetId) ?? Create3DAsset(assetId, assetName)
      );
    }

    public void SetSheetSetAsset(Guid assetId, string assetName)
    {
      SheetSetAsset = new(
        SheetSetAssets.FirstOrDefault(a => a.ObjectId == assetId) ?? Create3DAsset(assetId, assetName)
      );
    }

    protected static string GetNewAssetName(IEnumerable<ThreeDModelDynamicAsset> assets, string baseName)
    {
      // GET THE LIST OF EXISTING ASSET AND MODEL NAMES
      var assetGeometryNameList = assets.Where(a => a.Name != null).Select(a => a.Name).ToList();
      // Compose the new name from the existing name and a suffix of a highest number + 1
      // Eg: baseName = "Model", existing name "Model(3)", new name = "Model(4)"

      string assetName = baseName;
      // Only a name that already exists exactly gets a suffix; if "Model" is not taken it is
      // returned as is.
      if (assetGeometryNameList.Contains(assetName))
      {
        // The pattern is not anchored, so any name containing "Model(N)", such as "Copy of
        // Model(7)", counts toward the highest number.
        var match = new Regex(Regex.Escape(assetName) + @"\((\d+)\)");
        int modelNumber = 0;
        foreach (var name in assetGeometryNameList)
        {
          var result = match.Match(name);
          // Numbers too large for int fail TryParse and are ignored.
          if (result.Success && int.TryParse(result.Groups[1].Value, out int n))
          {
            if (n > modelNumber) modelNumber = n;
          }
        }
        // If only "Model" exists and no numbered copy, modelNumber stays 0 and the result is
        // "Model(1)".
        assetName += $"({++modelNumber})";
      }
      return assetName;
    }

    private async Task UpdateBoards()
    {
      // The earlier request is cancelled before the project check, so clearing the project also
      // stops a board load that is still running.
      updateBoardCancellationSource?.CancelAndDispose();
      updateBoardCancellationSource = new CancellationTokenSource();
      var cancellationToken = updateBoardCancellationSource.Token;

      // If there is no selected project, we return without updating boards
      if (ProjectId <= 0)
      {
        return;
      }
      try
      {
        // Reads ProjectId when each attempt runs, not when the local function is declared.
        async Task<IEnumerable<Board>> GetBoardsCancellable(CancellationToken ct) => await transport.ListBoards(ProjectId, ct);

        // Attempt to query the server.
        syncStatusInfo.Connecting(noodleViewModel.EnvMode, false);
        // The linked token lets either a newer UpdateBoards call or the parent's cancellation stop
        // the request.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, noodleViewModel.CancellationToken);
        var boardsToken = cts.Token;
        // Each attempt is limited to 30 seconds and retried according to the parent's retry
        // policy.
        var boards = await TaskUtilities
          .RunWithRetriesAndTimeout(noodleViewModel.RetryPolicy, TimeSpan.FromSeconds(30), GetBoardsCancellable, boardsToken, logger)
          .ConfigureAwait(false);
        // A null result means the server returned nothing; the board list is then emptied.
        var updatedBoards = boards?.ToList();

        syncStatusInfo.Connected(noodleViewModel.EnvMode, noodleViewModel.RefreshRemoteDataCommand);

        // If server was disconnected, use empty data for the boards
        if (updatedBoards == null)
        {
          Boards = Enumerable.Empty<Board>();
          return;
        }

        // The code below should be threadsafe.
        lock (updateBoardLock)
        {
          // A synthetic Project Asset Library board is always placed first, so the list has at
          // least one entry before selection.
          updatedBoards.Insert(0, new Board { ObjectId = Constants.ProjectAssetLibraryBoardId, Name = "Project Asset Library" });
          var activeBoard = GetActiveBoard(updatedBoards, BoardId);

          Boards = updatedBoards;
          // The current board is kept only if it matches the chosen active board and is in the new
          // list; otherwise the active board is selected and announced through ChangeBoardCommand.
          var isActiveBoardSelected = BoardId != null
            && BoardId == activeBoard?.ObjectId
            && updatedBoards.Any(b => b.ObjectId == BoardId);
          if (!isActiveBoardSelected && activeBoard != null)
          {
            BoardId = activeBoard.ObjectId;
            // Issuing a projects board select command
            ChangeBoardCommand?.ExecuteIfCan(new ChangeProjectBoardCommandParameter(activeBoard.Name, activeBoard.ObjectId));
          }
        }
      }
      catch (Exception ex) when (!ex.Message.Contains(((int)HttpStatusCode.Unauthorized).ToString()))
      {
        syncStatusInfo.Disconnected(noodleViewModel.EnvMode, noodleViewModel.RefreshRemoteDataCommand);
        logger.LogError(ex, "There was an error updating the board list.");
      }

      // Fallback order: the currently selected board, then the board named "Default Board", then
      // the most recently modified board, then the Project Asset Library; e.g. with boards A
      // (modified earlier) and B (modified later) and nothing selected, B wins.
      Board GetActiveBoard(List<Board> boards, Guid? boardId)
      {
        Board activeBoard = null;

        if (boardId != null)
        {
          activeBoard = boards.FirstOrDefault(b => b.ObjectId == BoardId);
        }

        activeBoard = activeBoard ?? boards.FirstOrDefault(b => b.Name == "Default Board");

        if (activeBoard == null)
        {
          var modifiedBoards = boards.Where(b => b.ModifiedTimestamp != null).ToList();
          activeBoard = modifiedBoards.Count == 0
            ? boards.FirstOrDefault(b => b.Name == "Project Asset Library")
            : modifiedBoards.OrderByDescending(b => b.ModifiedTimestamp).First();
        }

        return activeBoard;
      }
    }

    private void RefreshAllowSelection()
    {
      // Selection is allowed only when nothing is streaming or publishing and at least one project
      // is loaded.
      AllowSelection = Streaming is false
        && Publishing is false
        && streamingProgressInfo.PublishingSheets is false
        && Projects.Count > 0;
    }

    private string GetZalsavexLink()
    {
      // Reads the current endpoint from the options on each call, so an options change takes
      // effect on the next link.
      var optionsMonitor = PluginHost.Instance.GetService<IOptionsMonitor<CorePluginOptions>>();
      var uri = optionsMonitor.CurrentValue.HiveEndpoint;
      var projectLink = $"{uri}/organization/{OrganizationId}/project/{ProjectId}";
      // A board segment is added except for the asset library board, whose id is not a real server
      // board.
      if (BoardId != Guid.Empty && BoardId != Constants.ProjectAssetLibraryBoardId)
      {
        projectLink += $"/board/{BoardId}";
      }
      return projectLink;
    }

    private void RefreshProjects()
    {
      // Does nothing without an organization; results come back through OnProjectsUpdated.
      if (organizationId is null || organizationId == Guid.Empty) return;
      IsShowNoProjectsMessage = false;
      ProjectsSyncManager.GetOrCreate(organizationId!.Value, transport, logger, this).Start();
    }

    private void UpdateAssets()
    {
      if (ProjectId <= 0) return;
      // Does nothing without a project; results come back through OnTopLevelAssetsUpdated, which
      // drops updates for other projects.
      AssetsSyncManager.GetOrCreate(ProjectId, transport, logger, this).Start();
    }

    #region Progress bar behaviour

    /// <summary>
    /// Grouped by stage: stream lifetime, conversion, representations, publishing;
    /// UnsubscribeProgressEvents must mirror this list.
    /// </summary>
    private void SubscribeProgressEvents()
    {
      streamProgressReporter.StreamStarting += OnStreamStarting;
      streamProgressReporter.StreamFinished += OnStreamFinished;
      streamProgressReporter.StreamCanceled += OnStreamCanceled;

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
    /// These are static events, shared by every instance of this view model.
    /// </summary>
    private void SubscribePluginEvents()
    {
      PluginEvents.OnBoardUpdated += OnBoardUpdated;
      PluginEvents.OnObjectDeleted += OnObjectDeleted;
      PluginEvents.OnProjectsUpdated += OnProjectsUpdated;
      PluginEvents.OnTopLevelAssetUpdated += OnTopLevelAssetUpdated;
      PluginEvents.OnTopLevelAssetsUpdated += OnTopLevelAssetsUpdated;
    }

    private void UnsubscribePluginEvents()
    {
      PluginEvents.OnBoardUpdated -= OnBoardUpdated;
      PluginEvents.OnObjectDeleted -= OnObjectDeleted;
      PluginEvents.OnProjectsUpdated -= OnProjectsUpdated;
      PluginEvents.OnTopLevelAssetUpdated -= OnTopLevelAssetUpdated;
      PluginEvents.OnTopLevelAssetsUpdated -= OnTopLevelAssetsUpdated;
    }

    private void OnStreamStarting(object sender, EventArgs<ConversionType> e)
    {
      // Counts from the previous run are cleared before the new run's first message.
      streamingProgressInfo.Reset();
      SetProgressText(UIStrings.StreamingProgress_StreamStarting, e.Value);

      // Only sheet streams toggle PublishingSheets; General streams rely on the Streaming and
      // Publishing properties.
      if (e.Value == ConversionType.Sheets)
        PublishingSheets = true;
    }

    private void OnStreamFinished(object sender, EventArgs<ConversionType> e)
    {
      // A cancelled run clears the bar; a completed run shows a summary built from the collected
      // counts and named after the sheet set or geometry asset.
      if (streamingProgressInfo.Canceled)
      {
        ResetProgressBar(e.Value);
      }
      else
      {
        var assetOrSheetSetName = e.Value == ConversionType.Sheets ? SheetSetAssetName : AssetName;
        SetProgressFormattedText(streamingProgressInfo.CreateStreamResultMessage(assetOrSheetSetName, ProjectName), e.Value);
      }

      if (e.Value == ConversionType.Sheets)
        PublishingSheets = false;
    }


    private void OnStreamCanceled(object sender, EventArgs<ConversionType> e)
    {
      // Only marks the run; the bar is cleared when OnStreamFinished follows.
      streamingProgressInfo.Canceled = true;
      if (e.Value == ConversionType.Sheets)
        PublishingSheets = false;
    }

    private void OnConversionStarted(object sender, ConversionStartedEventArgs e)
    {
      // The total conversion count is shared by both types, while object counts are kept per type
      // for the progress text.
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

      // Shows conversion 1 of N straight away so the bar does not stay empty until the first
      // object is converted.
      ShowConversionProgress(1, 1, e.ConversionType);
    }

    private void OnObjectToConvertCountUpdated(object sender, ObjectsToConvertUpdatedEventArgs e)
    {
      // Totals can change during a run; the new totals apply before the bar is redrawn at the
      // reported position.
      streamingProgressInfo.ConversionsCount = e.NewConversionsQuantity;

      if (e.ConversionType == ConversionType.General)
        streamingProgressInfo.ConvertObjectsCount = e.NewObjectsQuantity;
      else
        streamingProgressInfo.ConvertSheetsCount = e.NewObjectsQuantity;

      ShowConversionProgress(e.Index, e.ObjectIndex, e.ConversionType);
    }

    private void OnObjectConverted(object sender, ObjectConvertedEventArgs e)
    {
      ShowConversionProgress(e.ConversionIndex, e.Index, e.ConversionType);
    }

    private void OnConversionFinished(object sender, ConversionFinishedEventArgs e)
    {
      // The bar is filled first, then the error and warning counts for the summary are stored;
      // warnings are kept only for General.
      SetProgressToMax(e.ConversionType);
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
      // Stored because later RepresentationPublished events carry only their index, not the total.
      streamingProgressInfo.RepresentationsCount = e.Quantity;
      SetProgressText(string.Format(UIStrings.StreamingProgress_PublishingRepresentations, 1, e.Quantity), e.ConversionType);
      ShowPublishProgress(1, e.Quantity, e.ConversionType);
    }

    private void OnRepresentationsRequesting(object sender, ReprsRequestingEventArgs e)
    {
      SetProgressText(string.Format(UIStrings.StreamingProgress_RequestingRepresentations, e.Quantity), e.ConversionType);
    }

    private void OnRepresentationPublished(object sender, ReprPublishedEventArgs e)
    {
      if (e.ConversionStatus is ConversionStatus.Error)
      {
        // Each representation that ends in an error adds one to FailedToPublishSheetsCount.
        streamingProgressInfo.FailedToPublishSheetsCount++;
      }

      SetProgressText(string.Format(UIStrings.StreamingProgress_PublishingRepresentations, e.Index, streamingProgressInfo.RepresentationsCount), e.ConversionType);
      ShowPublishProgress(e.Index, streamingProgressInfo.RepresentationsCount, e.ConversionType);
    }

    private void OnRepresentationsPublishFinished(object sender, ReprsPublishFinishedEventArgs e)
    {
      if (e.ConversionStatus is ConversionStatus.Success)
      {
        // Only a successful finish marks representations as published for the summary; the bar is
        // filled in either case.
        streamingProgressInfo.PublishedRepresentations = true;
      }
      SetProgressToMax(e.ConversionType);
    }

    private void OnPublishingStarted(object sender, PublishStartedEventArgs e)
    {
      // Stays empty for any type other than General or Sheets, which leaves the progress text
      // empty.
      var uiProgressMessage = string.Empty;
      switch (e.ConversionType)
      {
        case ConversionType.General:
          uiProgressMessage = UIStrings.StreamingProgress_PublishingElements;
          streamingProgressInfo.PublishObjectsCount = e.ObjectQuantity;
          break;
        case ConversionType.Sheets:
          uiProgressMessage = UIStrings.StreamingProgress_PublishingSheets;
          streamingProgressInfo.PublishSheetsCount = e.ObjectQuantity;
          break;
      }

      SetProgressText(string.Format(uiProgressMessage, e.ObjectQuantity), e.ConversionType);
      ShowPublishProgress(1, e.ObjectQuantity, e.ConversionType);
    }

    private void OnChangesetPublished(object sender, ChangesetPublishedEventArgs e)
    {
      // The bar total here is the conversion count, not the published object count.
      ShowPublishProgress(e.Count, streamingProgressInfo.ConversionsCount, e.ConversionType);
    }

    private void OnPublishingFinished(object sender, PublishFinishedEventArgs e)
    {
      // Only a successful finish sets the published flag used by the summary; the bar is filled
      // either way.
      if (e.ConversionStatus is ConversionStatus.Success)
      {
        switch (e.ConversionType)
        {
          case ConversionType.General:
            streamingProgressInfo.PublishedObjects = true;
            break;
          case ConversionType.Sheets:
            streamingProgressInfo.PublishedSheets = true;
            break;
        }
      }

      SetProgressToMax(e.ConversionType);
    }

    private void OnBoardUpdated(Almetia.Core.Serialization.Json.Model.IAlmetiaObject almetiaObject)
    {
      logger.LogInformation("Boards list was updated, updating...");
      // The updated object is not examined; the whole board list is reloaded.
      UpdateBoards();
    }

    private void OnObjectDeleted(AlmetiaDeletedObject deletedObject)
    {
      logger.LogDebug("OnObjectDeleted was called.");
      // An asset is looked up in both lists, because the same id is checked as both a geometry and
      // a sheet-set asset.
      if (deletedObject.DeletedAlmetiaObjectType == AlmetiaObjectType.Asset)
      {
        var assetDeleted = false;
        var deletedGeometryAsset = GeometryAssets.FirstOrDefault(i => i.ObjectId == deletedObject.ObjectId);
        if (deletedGeometryAsset != null)
        {
          assetDeleted = true;
          //Notify Messenger that geometry asset has being deleted so any interested Graph instances gets updated.
          Messenger.Send(new GeometryAssetDeletedMessage(deletedGeometryAsset.Name, deletedGeometryAsset.ObjectId));
        }

        var deletedSheetSetAsset = SheetSetAssets.FirstOrDefault(i => i.ObjectId == deletedObject.ObjectId);
        if (deletedSheetSetAsset != null)
        {
          assetDeleted = true;
          //Notify Messenger that sheet set asset has being deleted so any interested Graph instances gets updated.
          Messenger.Send(new SheetSetAssetDeletedMessage(deletedSheetSetAsset.Name, deletedSheetSetAsset.ObjectId));
        }


        // A deleted asset that is still selected is replaced with an empty view model, which runs
        // the change command with an empty id.
        if (GeometryAsset.ObjectId == deletedObject.ObjectId)
        {
          logger.LogWarning("A currently selected geometry asset {AssetId} was deleted (Streaming = {IsStreaming}, Publishing = {IsPublishing}).",
            deletedObject.ObjectId, Streaming, Publishing);
          GeometryAsset = new AssetViewModel();
        }

        if (SheetSetAsset.ObjectId == deletedObject.ObjectId)
        {
          logger.LogWarning("A currently selected sheet set asset {AssetId} was deleted (PublishingSheets = {IsPublishingSheets}).",
            deletedObject.ObjectId, PublishingSheets);
          SheetSetAsset = new AssetViewModel();
        }

        // The asset list is reloaded only when the deleted asset was in one of the loaded lists.
        if (assetDeleted)
        {
          logger.LogInformation("An asset {AssetId} was deleted, updating...", deletedObject.ObjectId);
          UpdateAssets();
        }
      }
      else if (deletedObject.DeletedAlmetiaObjectType == AlmetiaObjectType.Board
        && Boards is not null
        && Boards.Any(b => b.ObjectId == deletedObject.ObjectId))
      {
        logger.LogInformation("A board {BoardId} was deleted, updating...", deletedObject.ObjectId);
        //Notify Messenger that Board has being deleted so any interested Graph instances gets updated.
        var deletedBoard = Boards.FirstOrDefault(b => b.ObjectId == deletedObject.ObjectId);
        Messenger.Send(new BoardDeletedMessage(deletedBoard?.Name, deletedObject.ObjectId));
        if (BoardId == deletedObject.ObjectId)
        {
          logger.LogWarning("A currently selected board {BoardId} was deleted (Streaming state = {IsStreaming}).", BoardId, Streaming);
          BoardId = default;
        }
        UpdateBoards();
      }
    }

    private void OnProjectsUpdated(ProjectsUpdatedEventArgs args)
    {
      var orgId = args.OrganizationId;

      // Updates for other organizations are ignored, since every instance receives this static
      // event.
      if (orgId == OrganizationId)
      {
        // prune active projects that are no longer in projects list
        AssetsSyncManager.RemoveRange(Projects.Select(o => o.ProjectId).Except(args.Projects.Select(o => o.ProjectId)));
        // update projects list
        Projects = new ObservableCollection<Project>(args.Projects);
        IsShowNoProjectsMessage = Projects.Count <= 0;
        RefreshAllowSelection();

        // validate id
        if (projectIdMap.TryGetValue(args.OrganizationId, out var projectIdEntry) &&
            projectIdEntry > 0 && !args.Projects.Any(p => p.ProjectId == projectIdEntry))
        {
          projectIdMap[args.OrganizationId] = 0;
          Messenger.Send(new ProjectDeletedMessage(ProjectId));
        }
      }
    }

    private void OnTopLevelAssetUpdated(Almetia.Core.Model.IAlmetiaObject almetiaObject)
    {
      logger.LogInformation("Assets list was updated, updating...");
      // Restarts the asset sync for the current project, whose result arrives through
      // OnTopLevelAssetsUpdated.
      UpdateAssets();
    }

    private void OnTopLevelAssetsUpdated(AssetsUpdatedEventArgs args)
    {
      // Updates for other projects are skipped, e.g. an update for project 7 is ignored while
      // ProjectId is 12.
      if (args.ProjectId == ProjectId)
      {
        logger.LogInformation("Assets updated for project {ProjectId}, processing...", args.ProjectId);
        ProcessAssets(args.Assets);
      }
    }

    #endregion Progress bar behaviour

    #region Asset Behaviour 

    private void ProcessAssets(IEnumerable<ThreeDModelDynamicAsset> assets)
    {
      try
      {
        // Order matters: lists are rebuilt first, the selected assets are then put back if needed,
        // and the selection is checked against the final lists; any error is logged and the lists
        // stay as far as they got.
        UpdateAssetCollections(FilterAssets(assets));
        HandleExistingAssets(assets);
        HandleSelectedAssets();
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "There was an error processing the assets list.");
      }
    }

    private static (IEnumerable<ThreeDModelDynamicAsset> Geometry, IEnumerable<ThreeDModelDynamicAsset> Sheet) FilterAssets(IEnumerable<ThreeDModelDynamicAsset> assets)
    {
      // The filters are lazy and run when UpdateAssetCollections calls ToList.
      return (
          assets.Where(a => a.IsGeometryAsset()),
          assets.Where(a => a.IsSheetSetAsset())
      );
    }

    private void UpdateAssetCollections((IEnumerable<ThreeDModelDynamicAsset> Geometry, IEnumerable<ThreeDModelDynamicAsset> Sheet) filteredAssets)
    {
      GeometryAssets = filteredAssets.Geometry.ToList();
      SheetSetAssets = filteredAssets.Sheet.ToList();
    }

    private void HandleExistingAssets(IEnumerable<ThreeDModelDynamicAsset> assets)
    {
      // A selected asset that is on the server but fails the type filter is added to its list so
      // the current selection still shows in the list.
      if (GeometryAsset.ObjectId != Guid.Empty)
      {
        var existingGeometryAsset = assets.FirstOrDefault(da => da.ObjectId == GeometryAsset.ObjectId);
        if (existingGeometryAsset != null && !existingGeometryAsset.IsGeometryAsset())
        {
          GeometryAssets.Add(existingGeometryAsset);
        }
      }

      if (SheetSetAsset.ObjectId != Guid.Empty)
      {
        var existingSheetSetAsset = assets.FirstOrDefault(da => da.ObjectId == SheetSetAsset.ObjectId);
        if (existingSheetSetAsset != null && !existingSheetSetAsset.IsSheetSetAsset())
        {
          SheetSetAssets.Add(existingSheetSetAsset);
        }
      }
    }

    private void HandleSelectedAssets()
    {
      // With no assets and no selection, the publish-new command is run; otherwise a selection
      // found in the list takes the server's name and ends any edit in progress.
      if (GeometryAssets.Count == 0 && GeometryAsset.ObjectId == Guid.Empty)
      {
        PublishNewGeometryAssetCommand?.ExecuteIfCan();
      }
      else if (GeometryAsset.ObjectId != Guid.Empty)
      {
        var selectedAssetExists = GeometryAssets.FirstOrDefault(a => a.ObjectId == GeometryAsset.ObjectId);
        if (selectedAssetExists != null)
        {
          GeometryAsset.Name = selectedAssetExists.Name;
          IsEditGeometryAssetInProgress = false;
        }
      }

      if (SheetSetAssets.Count == 0 && SheetSetAsset.ObjectId == Guid.Empty)
      {
        PublishNewSheetAssetCommand?.ExecuteIfCan();
      }
      else if (SheetSetAsset.ObjectId != Guid.Empty)
      {
        var selectedAssetExists = SheetSetAssets.FirstOrDefault(a => a.ObjectId == SheetSetAsset.ObjectId);
        if (selectedAssetExists != null)
        {
          SheetSetAsset.Name = selectedAssetExists.Name;
          IsEditSheetAssetInProgress = false;
        }
      }
    }

    #endregion

    #region Property Changed Events

    private void OnOrganizationIdChanged()
    {
      logger.LogDebug("OrganizationId is set to {OrganizationId}", organizationId);

      // Stores the chosen organization in the user settings, then clears the edit flags and
      // reloads projects.
      userSettingsManager.UpdateOrganizationId(organizationId);

      IsEditGeometryAssetInProgress = false;
      IsEditSheetAssetInProgress = false;
      RefreshProjects();
    }

    private async Task<Guid?> GetDefaultOrganizationId()
    {
      // The organization last saved remotely wins if it is still listed; otherwise the first
      // listed organization is used, or null when there are none.
      var remoteUserOrgId = await userSettingsManager.FetchLatestOrganizationIdAsync(noodleViewModel.CancellationToken);

      // Check if org is in our LISTED orgs
      if (remoteUserOrgId is { } && noodleViewModel.Organizations.Any(o => o.OrganizationId == remoteUserOrgId))
      {
        return remoteUserOrgId;
      }
      return noodleViewModel.Organizations.FirstOrDefault()?.OrganizationId;
    }

    /// <summary>
    /// One handler serves both assets; the sender decides which change command runs.
    /// </summary>
    private void OnAssetPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      OnChanged(nameof(GeometryAsset));

      if (sender == GeometryAsset)
      {
        OnChanged(nameof(GeometryAsset));
        ExecuteChangeGeometryAsset();
      }
      else if (sender == SheetSetAsset)
      {
        OnChanged(nameof(SheetSetAsset));
        ExecuteChangeSheetSetAsset();
      }
    }

    private void ExecuteChangeGeometryAsset()
    {
      // An empty string replaces a null name, so the command never receives a null name.
      ChangeGeometryAssetCommand?.ExecuteIfCan(new ChangeAssetCommandParameter(GeometryAsset.Name ?? string.Empty, GeometryAsset.ObjectId));
    }

    private void ExecuteChangeSheetSetAsset()
    {
      ChangeSheetAssetCommand?.ExecuteIfCan(new ChangeAssetCommandParameter(SheetSetAsset.Name ?? string.Empty, SheetSetAsset.ObjectId));
    }

    private void ShowPublishProgress(int index, int total, ConversionType conversionType)
    {
      // Example with total 4: each step is 25, index 0 gives 12.5 and index 3 gives 75; this calls
      // the double overload directly.
      var percentageStep = 100.00 / total;
      var progressValue = index == 0 ? 0.5 * percentageStep : index * percentageStep;
      SetProgressBarValue(progressValue, conversionType);
    }

    private void ShowConversionProgress(int conversionIndex, int objectIndex, ConversionType conversionType)
    {
      // The text counts objects of this type, while the bar uses the conversion index against the
      // total conversion count.
      var progressMessage = conversionType == ConversionType.General
        ? UIStrings.StreamingProgress_ConvertingElement
        : UIStrings.StreamingProgress_ConvertingSheet;
      var convertQuantity = conversionType == ConversionType.General
        ? streamingProgressInfo.ConvertObjectsCount
        : streamingProgressInfo.ConvertSheetsCount;
      SetProgressText(string.Format(progressMessage, objectIndex, convertQuantity), conversionType);
      SetProgressBarValue(conversionIndex, streamingProgressInfo.ConversionsCount, conversionType);
    }

    /// <summary>
    /// Writes into the shared static span, which SetProgressFormattedText then wraps and
    /// serializes.
    /// </summary>
    private void SetProgressText(string text, ConversionType conversionType)
    {
      // Text here is expected to contain only one entity, no tags included.
      spanTextEntity.Content = text;
      SetProgressFormattedText(spanText, conversionType);
    }

    private void SetProgressFormattedText(IEnumerable<TextEntity> entities, ConversionType conversionType)
    {
      // The shared div's children are replaced on every call, so only the latest text is
      // serialized.
      helpTextEntity.Entities ??= new List<TextEntity>();
      helpTextEntity.Entities.Clear();

      helpTextEntity.Entities.AddRange(entities);

      // Serialize the help text styling entity.
      var textStyleJson = AlmetiaJsonSerializer.Serialize(helpText);
      switch (conversionType)
      {
        case ConversionType.General:
          ProgressBarText = textStyleJson;
          break;
        case ConversionType.Sheets:
          SheetsProgressBarText = textStyleJson;
          break;
      }
    }

    /// <summary>
    /// Sets progress bar value.
    /// Progress is calculated as a relative value to the received objects index and current total objects.
    /// </summary>
    /// <param name="objectIndex">Current processed object.</param>
    /// <param name="totalObjects">Total objects to process.</param>
    /// <param name="conversionType">Conversion type</param>
    private void SetProgressBarValue(int objectIndex, int totalObjects, ConversionType conversionType)
    {
      // A non-positive total is treated as 100, which makes objectIndex read as a percentage.
      if (totalObjects <= 0) totalObjects = 100;

      // Avoid negative or out of range indices.
      var currentProgress = objectIndex > 0 ? 100 * objectIndex / totalObjects : 0;

      // Integer division: index 3 of 8 gives 300 / 8 = 37, not 37.5; indices of 0 or less give 0.
      SetProgressBarValue(currentProgress, conversionType);
    }

    private void SetProgressBarValue(double value, ConversionType conversionType)
    {
      switch (conversionType)
      {
        case ConversionType.General:
          ProgressBarValue = value;
          break;
        case ConversionType.Sheets:
          SheetsProgressBarValue = value;
          break;
      }
    }

    private void ResetProgressBars()
    {
      // Both bars are cleared, text and value.
      ResetProgressBar(ConversionType.General);
      ResetProgressBar(ConversionType.Sheets);
    }

    private void ResetProgressBar(ConversionType conversionType, bool resetText = true)
    {
      // A null text clears the bar's message; passing false keeps the message and zeroes only the
      // value.
      if (resetText)
      {
        SetProgressText(null, conversionType);
      }
      SetProgressToZero(conversionType);
    }

    private void SetProgressToZero(ConversionType conversionType)
    {
      SetProgressBarValue(0.0, conversionType);
    }

    private void SetProgressToMax(ConversionType conversionType)
    {
      SetProgressBarValue(100.0, conversionType);
    }

    /// <summary>
    /// Builds a placeholder asset for an id not in the loaded lists, with a null name turned into
    /// an empty string.
    /// </summary>
    private static ThreeDModelDynamicAsset Create3DAsset(Guid assetId, string assetName) =>
      new ThreeDModelDynamicAsset { ObjectId = assetId, Name = assetName ?? String.Empty };

    #endregion
  }
}
