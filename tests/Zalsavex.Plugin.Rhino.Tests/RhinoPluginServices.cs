using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Rhino.StandIn;
using Xunit;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Hosting.Test;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.Views;

// The stand-in application is one process-wide state (active document, UI thread, commands).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalsavex.Plugin.Rhino.Tests;

/// <summary>
/// The plug-in's services as PluginApplication registers them at load (its own
/// BuildAndStartPluginHost), in a plug-in host installed through PluginHostTestHelper. The panel's
/// message boxes and web views are WPF/WinForms controls, and the comment editor's pins are
/// System.Drawing bitmaps; this machine can create neither (System.Drawing.Common is Windows-only).
/// The host gives the message-box helper no factory (no test opens a dialog), keeps the message-box
/// factory and the comment editor integration as empty objects and has no views. The load then
/// stops where PluginFacade.Initialize registers the panel with its System.Drawing icon; everything
/// before it has run (services built, event handlers subscribed).
/// </summary>
public sealed class RhinoPluginServices : IDisposable
{
    public RhinoPluginServices()
    {
        RhinoSession.Start(new Version(8, 0), null);
        PluginHostTestHelper.SetTestInstance(Host);
        PlugIn = new PluginApplication();
        var load = typeof(PluginApplication).GetMethod("BuildAndStartPluginHost", BindingFlags.NonPublic | BindingFlags.Instance)!;
        try
        {
            load.Invoke(PlugIn, [PlugIn]);
        }
        catch (TargetInvocationException exception)
        {
            LoadStop = exception.InnerException;
        }
    }

    public TestPluginHost Host { get; } = new();

    public PluginApplication PlugIn { get; }

    /// <summary>What stopped the load (the panel's icon on this machine).</summary>
    public Exception? LoadStop { get; }

    public T Get<T>() where T : class => Host.Services.GetRequiredService<T>();

    public void Dispose()
    {
        Host.Stop();
        PluginHostTestHelper.ClearTestInstance();
    }
}

[CollectionDefinition(Name)]
public sealed class RhinoPluginCollection : ICollectionFixture<RhinoPluginServices>
{
    public const string Name = "Rhino plug-in";
}

public sealed class TestPluginHost : IPluginHost
{
    private IHost? host;

    public IHost Host => host ?? throw new InvalidOperationException("The plug-in host is not built.");

    public IServiceProvider Services => Host.Services;

    public void BuildAndStart(HostApplicationBuilder hostBuilder)
    {
        hostBuilder.Services
            .AddSingleton(sp => new ModalsHelper(null!, sp.GetRequiredService<IMainThreadDispatcher>()))
            .AddSingleton(_ => (MessageBoxFactory)RuntimeHelpers.GetUninitializedObject(typeof(MessageBoxFactory)))
            .AddSingleton(_ => (RhinoCommentEditorPluginIntegration)RuntimeHelpers.GetUninitializedObject(typeof(RhinoCommentEditorPluginIntegration)));
        host = hostBuilder.Build();
        host.Start();
    }

    public Task StopAsync() => host?.StopAsync() ?? Task.CompletedTask;

    public void Stop()
    {
        host?.StopAsync().GetAwaiter().GetResult();
        host?.Dispose();
        host = null;
    }

    /// <summary>The views are WinForms/WebView2 controls: none here.</summary>
    public T GetService<T>() where T : class =>
        typeof(T) == typeof(NoodleView) || typeof(T) == typeof(CommentEditorView) ? null! : Services.GetRequiredService<T>();

    public T? GetServiceOrDefault<T>() where T : class => Services.GetService<T>();

    public IHostedService GetHostedService<T>() where T : IHostedService => Services.GetServices<IHostedService>().OfType<T>().First();

    public ILogger<T> GetLogger<T>() => Services.GetRequiredService<ILogger<T>>();
}
