/*
 * Wires the started plugin into Rhino and unwinds that wiring at shutdown. Initialize logs version
 * and environment details and registers messenger handlers for deleted projects and geometry
 * assets. It then starts settings sync, forces some singletons into existence, subscribes the
 * document, application and plugin event managers, registers ZalsavexPanel and calls SafeLogin.
 * Shutdown disposes the views and removes the manager and panel subscriptions. Static accessors
 * give code without injected references the host's services and the streaming state, and deletion
 * messages are handled later on Rhino's UI thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Resources;
using Zalsavex.Plugin.Core.Services;
using Zalsavex.Plugin.Rhino.Managers;
using Zalsavex.Plugin.Rhino.Metadata;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.Rhino.UI;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Rhino.Utilities;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.UI.Views;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using UIStrings = Zalsavex.Plugin.Resources.UIStrings;
using Icons = Zalsavex.Plugin.Resources.Icons;

namespace Zalsavex.Plugin.Rhino;

internal class PluginFacade
{
  private readonly IAuthFlow authFlow;
  private readonly NoodleViewModel noodleViewModel;
  private readonly RhinoDocEventsManager rhinoDocEventsManager;
  private readonly RhinoEventsManager rhinoEventsManager;
  private readonly PluginEventsManager pluginEventsManager;
  private readonly ModalsHelper modalsHelper;
  private readonly IUserSettingsSyncManager userSettingsSyncManager;
  private readonly PluginHostSettings pluginHostSettings;
  private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
  private readonly ILogger<PluginFacade> logger;

  private CommentEditorView commentEditorView;

  /// <summary>
  /// Static so that StreamingState can be read from anywhere. It is set only by the constructor, so
  /// reads throw InvalidOperationException until the container has created a PluginFacade.
  /// </summary>
  private static RhinoStreamingState? streamingState;

  public static RhinoStreamingState StreamingState
  {
    get
    {
      return streamingState ?? throw new InvalidOperationException("Streaming state not initialized");
    }
  }
  public DocumentMetadataRepository DocumentMetadataRepository { get; }

  public PluginFacade(RhinoStreamingState rhinoStreamingState, 
    DocumentMetadataRepository documentMetadataRepository, 
    IAuthFlow authFlow, 
    NoodleViewModel noodleViewModel,
    RhinoDocEventsManager rhinoDocEventsManager, 
    RhinoEventsManager rhinoEventsManager,
    PluginEventsManager pluginEventsManager,
    ModalsHelper modalsHelper,
    IUserSettingsSyncManager userSettingsSyncManager,
    PluginHostSettings pluginHostSettings,
    IOptionsMonitor<CorePluginOptions> optionsMonitor,
    ILogger<PluginFacade> logger)
  {
    PluginFacade.streamingState = rhinoStreamingState;
    
    this.DocumentMetadataRepository = documentMetadataRepository;
    this.authFlow = authFlow;
    this.noodleViewModel = noodleViewModel;
    this.rhinoDocEventsManager = rhinoDocEventsManager;
    this.rhinoEventsManager = rhinoEventsManager;
    this.pluginEventsManager = pluginEventsManager;
    this.modalsHelper = modalsHelper.ThrowIfNull(nameof(modalsHelper));
    this.userSettingsSyncManager = userSettingsSyncManager;
    this.pluginHostSettings = pluginHostSettings;
    this.optionsMonitor = optionsMonitor;
    this.logger = logger;
  }
  
  /// <summary>
  /// GetLogger and GetService resolve through PluginHost.Instance, so they depend on the host
  /// already having been built and started by PluginApplication.
  /// </summary>
  internal static ILogger<T> GetLogger<T>()
  {
    return GetServiceUnref<ILogger<T>>();
  }

  internal static T GetService<T>() where T : class
  {
    return GetServiceUnref<T>();
  }

  public void Initialize(PlugIn plugIn, string forceCultureResult)
  {
    logger.LogInformation("Zalsavex plugin started, version: {PluginVersion}.", pluginHostSettings.Version);
    logger.LogInformation("App: Rhino {ExeVersion}, version: {Version}, sdkVersion: {SdkVersion}.", RhinoApp.ExeVersion, RhinoApp.Version, RhinoApp.SdkVersion);
    logger.LogInformation("Environment: {EnvMode}, HiveEndpoint: \"{EndPoint}\".", optionsMonitor.CurrentValue.EnvMode, optionsMonitor.CurrentValue.HiveEndpoint);
    
    // An empty or null string means the culture was forced without error; any other value is the
    // failure text.
    if (!string.IsNullOrEmpty(forceCultureResult))
    {
      logger.LogError("Failed to force specific localization culture: {ErrorMessage}.", forceCultureResult);
    }

    // Both handlers defer their work to the UI thread through InvokeAsNewEvent.
    Core.Messaging.Messenger.Register<ProjectDeletedMessage>(this, OnProjectDeleted);
    Core.Messaging.Messenger.Register<GeometryAssetDeletedMessage>(this, OnGeometryAssetDeleted);

    userSettingsSyncManager.Start();
    
    // Resolved here so that Shutdown can dispose this same view instance.
    commentEditorView = GetServiceUnref<CommentEditorView>();

    // Touch singletons that must be alive before the user can do anything risky
    // (switch hosts, open assets, etc.). AddSingleton alone does not instantiate.
    GetServiceUnref<Zalsavex.Plugin.Core.Services.BackendSwitchService>();
    GetServiceUnref<Zalsavex.Plugin.Core.Streaming.StreamRecoveryManager>();
    
    // Assigned before the managers subscribe, so document events handled after subscription can
    // already reach ActivateProjectModel.
    rhinoDocEventsManager.DocumentHandled = noodleViewModel.ActivateProjectModel;

    RhinoCommandsStateTracker.SubscribeEvents();
    
    rhinoDocEventsManager.SubscribeEvents();
    rhinoEventsManager.SubscribeEvents();
    pluginEventsManager.SubscribeEvents();

    // The panel is registered before Panels.IsPanelVisible is asked about it. The initial
    // visibility is sent once so listeners start with the current state, and later changes come
    // from the Show and Closed handlers attached next.
    Panels.RegisterPanel(plugIn, typeof(ZalsavexPanel), UIStrings.MainPlugin_Title, new Icon(new MemoryStream(Icons.zalsavexIcon)));
    
    Core.Messaging.Messenger.Send(new NoodlePanelVisibilityChangedMessage(Panels.IsPanelVisible(typeof(ZalsavexPanel))));
    
    Panels.Show += OnNoodlePanelShow;
    Panels.Closed += OnNoodlePanelClosed;
    
    authFlow.SafeLogin(false);
    
    RhinoApp.WriteLine(string.Format(UIStrings.UserMessage_ZalsavexPluginLoaded, pluginHostSettings.Version));
  }
  
  /// <summary>
  /// Undoes the view, event manager and panel wiring from Initialize. DocumentHandled is cleared
  /// before the document manager unsubscribes, so the view model is no longer called from that
  /// manager.
  /// </summary>
  public void Shutdown()
  {
    logger.LogInformation("Zalsavex plugin is stopping...");
    
    commentEditorView?.Dispose();
    GetServiceUnref<NoodleView>()?.Dispose();

    pluginEventsManager.UnsubscribeEvents();
    rhinoEventsManager.UnsubscribeEvents();
    
    rhinoDocEventsManager.DocumentHandled = null;
    rhinoDocEventsManager.UnsubscribeEvents();
    
    Panels.Show -= OnNoodlePanelShow;
    Panels.Closed -= OnNoodlePanelClosed;
  }
  
  private static T? GetServiceUnref<T>() where T : class
  {
    return PluginHost.Instance.GetService<T>();
  }

  /// <summary>
  /// Task.Run moves to a thread-pool thread, which then queues the action on Rhino's UI thread. The
  /// action therefore runs later as its own UI callback, not inside the sender's call stack.
  /// </summary>
  private static void InvokeAsNewEvent(Action action)
  {
    Task.Run(() =>
    {
      RhinoApp.InvokeOnUiThread(action);
    });
  }
  
  private void OnProjectDeleted(ProjectDeletedMessage message)
  {
    InvokeAsNewEvent(() =>
    {
      // Disconnected projects are ignored.
      if (message.Project.IsDisconnected())
      {
        return;
      }

      if (message.Project?.Equals(StreamingState.Project) ?? false)
      {
        // For example, a deleted project with an empty ProjectName shows the streaming project's
        // name in the warning.
        var projectName = !string.IsNullOrEmpty(message.Project?.ProjectName) ? message.Project.ProjectName : StreamingState.Project?.ProjectName;

        // Reset runs before ShowOk, so the state is already cleared by the time the warning
        // appears.
        StreamingState.Reset();

        modalsHelper.ShowOk(UIStrings.WarningDialogTitle, string.Format(UIStrings.UserMessage_ProjectWasDeleted, projectName));
      }
    });
  }

  private void OnGeometryAssetDeleted(GeometryAssetDeletedMessage message)
  {
    InvokeAsNewEvent(() =>
    {
      // Only deletion of the currently selected geometry asset matters; any other id leaves the
      // state untouched.
      if (StreamingState.GeometryAsset.Id != message.Id)
      {
        return;
      }

      // Publishing and streaming are switched off first. The selection then receives an
      // AssetDeleted intent for that id, and the warning uses the name carried in the message.
      StreamingState.PublishEnabled = false;
      StreamingState.StreamEnabled = false;
      StreamingState.GeometrySelection.Apply(new AssetSelectionIntent(
        AssetSelectionChangeReason.AssetDeleted,
        message.Id));

      modalsHelper.ShowOk(UIStrings.WarningDialogTitle, string.Format(UIStrings.UserMessage_SelectedAssetWasDeleted, message.Name));
    });
  }

  private void OnNoodlePanelShow(object sender, ShowPanelEventArgs e)
  {
    // Notify that the noodle panel is visible only when fully shown,
    // as Rhino triggers this event first when the panel is being added to the container.
    if (e.PanelId == typeof(ZalsavexPanel).GUID)
    {
      Core.Messaging.Messenger.Send(new NoodlePanelVisibilityChangedMessage(e.Show));
    }
  }

  private void OnNoodlePanelClosed(object sender, PanelEventArgs e)
  {
    // Closing the Zalsavex panel sends false; other panels are ignored.
    if (e.PanelId == typeof(ZalsavexPanel).GUID)
    {
      Core.Messaging.Messenger.Send(new NoodlePanelVisibilityChangedMessage(false));
    }
  }
}
