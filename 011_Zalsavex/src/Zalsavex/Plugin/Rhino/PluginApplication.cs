/*
 * Boots the plugin inside Rhino. At load, it builds a dependency-injection host with settings,
 * logging and the Rhino-side services, then starts it. It then resolves PluginFacade and passes it
 * the Rhino plugin instance. The facade is kept in a field and later serves shutdown and the
 * reading and writing of plugin data stored in documents. If building or starting throws, the host
 * is stopped and Rhino gets a load error without a dialog.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Resources;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.Rhino.Conversions;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Extracting;
using Zalsavex.Plugin.Rhino.Extracting.Extractors;
using Zalsavex.Plugin.Rhino.Import;
using Zalsavex.Plugin.Rhino.Integration;
using Zalsavex.Plugin.Rhino.Managers;
using Zalsavex.Plugin.Rhino.Metadata;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.Rhino.UI;
using Zalsavex.Plugin.Rhino.UI.Abstractions;
using Zalsavex.Plugin.Rhino.Utilities;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.UI;
using ZalsavexIconResources = Zalsavex.Plugin.Resources.Icons;
using ZalsavexUIStrings = Zalsavex.Plugin.Resources.UIStrings;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.UI.Views;

namespace Zalsavex.Plugin.Rhino;

public class PluginApplication : PluginApplicationBase
{
  private PluginFacade pluginFacade;

  /// <summary>
  /// Loading at startup means the host, event subscriptions and panel registration are in place
  /// before the user runs either plugin command.
  /// </summary>
  public override PlugInLoadTime LoadTime
  {
    get { return PlugInLoadTime.AtStartup; }
  }

  protected override Command[] CreatePluginCommands()
  {
    return new List<Command> 
    {
      new ZalsavexPluginCommand(),
      new AddCommentCommand()
    }.ToArray();
  }

  /// <summary>
  /// Any exception from building or starting the host is caught here. Stopping PluginHost.Instance
  /// tears down whatever had started, and ErrorNoDialog tells Rhino the load failed without Rhino
  /// showing its own dialog.
  /// </summary>
  protected override LoadReturnCode LoadPlugin(PlugIn plugIn)
  {
    try
    {
      var pluginDllLoaded = BuildAndStartPluginHost(plugIn);

      if (!pluginDllLoaded)
      {
        return LoadReturnCode.Success;
      }
    }
    catch
    {
      PluginHost.Instance.Stop();
      return LoadReturnCode.ErrorNoDialog;
    }

    return LoadReturnCode.Success;
  }

  protected override void ShutdownPlugin()
  {
    // Exceptions from either teardown step are discarded, so Rhino's own shutdown carries on.
    try
    {
      // pluginFacade is null when loading threw before it was resolved. The facade shuts down
      // before the host stops because Facade.Shutdown still resolves NoodleView through the host.
      pluginFacade?.Shutdown();

      PluginHost.Instance.Stop();
    }
    catch
    {
    }
  }

  protected override void WritePluginDocument(RhinoDoc rhinoDoc, BinaryArchiveWriter archive)
  {
    // Document data goes through DocumentMetadataRepository. When the facade was never created,
    // nothing is written here, and the read counterpart below likewise does nothing.
    pluginFacade?.DocumentMetadataRepository.Write(rhinoDoc, archive);
  }

  protected override void ReadPluginDocument(RhinoDoc rhinoDoc, BinaryArchiveReader archive, FileReadOptions options)
  {
    pluginFacade?.DocumentMetadataRepository.Read(rhinoDoc, archive, options);
  }

  private bool BuildAndStartPluginHost(PlugIn plugIn)
  {
    // A non-empty result is an error message. Initialize logs it instead of failing the load.
    var forceCultureResult = DeveloperResourceLoadHack.ForceSpecificLocalizationCulture();

    var currentAssembly = typeof(PluginApplication).Assembly;
    var pluginVersion = currentAssembly.GetName().Version;
    var pluginName = "Rhino8";

    // Settings come from rhino-settings.json beside the plugin assembly. Logs go to
    // Zalsavex/Rhino8 under the temp folder; for example, a temp path of /tmp gives
    // /tmp/Zalsavex/Rhino8. HostApplicationVersion reads "Rhino " followed by RhinoApp.Version,
    // because nameof(Rhino) yields the text Rhino.
    var builder = PluginHost.CreatePluginHostBuilder(new PluginHostSettings
      {
        App = nameof(Rhino),
        Version = pluginVersion,
        HostApplicationVersion = $"{nameof(Rhino)} {RhinoApp.Version}",
        SettingPath = Path.Combine(Path.GetDirectoryName(currentAssembly.Location)!, "rhino-settings.json"),
        LoggingSettings = new LoggingSettings
        {
          LogFileDirectory =
            Path.Combine(Path.Combine(Path.GetTempPath(), "Zalsavex"), pluginName),
          LogFileName = "RhinoPlugin",
          TelemetryPluginName = pluginName,
          TelemetryServiceVersion = pluginVersion.ToString()
        }
      });

    // The factory forms make IMainThreadDispatcher return the MainThreadDispatcher singleton, and
    // ICommentEditorPluginIntegration the RhinoCommentEditorPluginIntegration singleton registered
    // further down, so each interface shares one instance with its concrete type.
    // DesignAppConverter receives every IObjectConverter registered in the container.
    builder.Services
      .AddTransient<IStreamProgressReporter, StreamProgressReporter>()
      .AddSingleton<MainThreadDispatcher>()
      .AddSingleton<IMainThreadDispatcher>(sp => sp.GetRequiredService<MainThreadDispatcher>())
      .AddSingleton<IHostWindow, HostWindow>()
      .AddSingleton<RhinoAppearanceTracker>()
      .AddSingleton<RhinoDocEventsManager>()
      .AddSingleton<RhinoEventsManager>()
      .AddSingleton<PluginEventsManager>()
      .AddSingleton<StreamConnectionRecoveryHandler>()
      .AddSingleton<IStreamRecoveryHost, RhinoStreamRecoveryHost>()
      .AddSingleton<StreamRecoveryManager>()
      .AddSingleton<ICommentEditorPluginIntegration>(sp => sp.GetRequiredService<RhinoCommentEditorPluginIntegration>())
      .AddSingleton<INoodleProjectViewModelSource, NoodleProjectViewModelSource>()
      .AddSingleton<INoodleViewModelHost, RhinoNoodleViewModelHost>()
      .AddSingleton<RhinoImportBridge>()
      .AddSingleton<ISyncRequestsDispatcher, RhinoSyncRequestsDispatcher>()
      .AddSingleton<ICommentsVisibilitySource>(sp => sp.GetRequiredService<NoodleViewModel>())
      .AddUIServices()
      .AddSingleton<RhinoStreamingState>()
      .AddSingleton<RhinoCommentsRepository>()
      .AddSingleton<RhinoCommentOperationsScheduler>()
      .AddSingleton<CommentDragDisplayConduit>()
      .AddSingleton<CommentIconMouseCallback>()
      .AddSingleton<CommentManager>()
      .AddSingleton<RhinoCommentEditorPluginIntegration>()
      .AddSingleton<BlockExtractor>()
      .AddSingleton<PictureExtractor>()
      .AddSingleton<BlockInstanceExtractor>()
      .AddSingleton<PictureInstanceExtractor>()
      .AddSingleton<RhinoObjectExtractor>()
      .AddSingleton<ExtractorsRegistry>()
      .AddSingleton<RhinoDocExtractor>()
      .AddSingleton<RhinoDocConverter>()
      .AddSingleton<StreamTaskScheduler>()
      .AddSingleton<GeometryPublishingService>()
      .AddConverters()
      .AddSingleton<DesignAppConverter>(sp => new DesignAppConverter(
        sp.GetServices<IObjectConverter>(),
        sp.GetRequiredService<ILogger<DesignAppConverter>>()))
      .AddSingleton<DocumentMetadataRepository>()
      .AddSingleton<PluginFacade>();

    // The host must be built and started before PluginFacade.GetService can resolve anything.
    // Resolving the facade constructs it, which also sets the static StreamingState.
    PluginHost.Instance.BuildAndStart(builder);

    pluginFacade = PluginFacade.GetService<PluginFacade>()!;
    pluginFacade.Initialize(plugIn, forceCultureResult);

    return true;
  }
}
