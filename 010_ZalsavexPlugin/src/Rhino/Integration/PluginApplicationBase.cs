/*
 * Connects Rhino's plugin lifecycle to a second copy of the same plugin type loaded in an isolated
 * PluginLoadContext. Each lifecycle override first checks that the host process is Rhino, then
 * calls a Core method. A Core method running on the host-loaded copy forwards the template method
 * through reflection to a lazily created isolated instance. A Core method running on the isolated
 * copy calls the template method directly, or returns an empty or successful result. Shutdown and
 * document read/write forward only after command creation or load has created the isolated
 * instance.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Rhino.Integration.Loader;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.Runtime;

#nullable disable
namespace Zalsavex.Plugin.Rhino.Integration;

// Adapter: translates Rhino PlugIn lifecycle events into calls on an isolated instance.
// Plugin authors subclass this and implement template methods.
public abstract class PluginApplicationBase : PlugIn
{
    /// <summary>
    /// The isolated copy; null until EnsureIsolated first runs, then reused by every forwarded
    /// call. Its fields start uninitialized because no constructor runs.
    /// </summary>
    private object isolatedInstance;

    // Template methods — subclasses implement these; invoked on the isolated instance.
    protected abstract Command[] CreatePluginCommands();
    protected abstract LoadReturnCode LoadPlugin(PlugIn plugIn);
    protected abstract void ShutdownPlugin();
    protected abstract void WritePluginDocument(RhinoDoc rhinoDoc, BinaryArchiveWriter archive);
    protected abstract void ReadPluginDocument(RhinoDoc rhinoDoc, BinaryArchiveReader archive, FileReadOptions options);

    // Creates (and caches) the single isolated instance lazily on first lifecycle call.
    // The instance is created without running its constructor.
    object EnsureIsolated()
    {
        // Only the first forwarded call creates the instance; later calls get the same object.
        if (isolatedInstance == null)
        {
            // Keyed by this assembly's directory, so the instance lands in the context shared by
            // that plugin directory.
            PluginLoadContext loadContext = PluginLoadContext.GetDependenciesProvider(GetType());
            // The result is an instance of the context's own copy of this type, a different Type
            // from GetType(). That is why every call to it goes through PluginLoadContext.Invoke
            // instead of a cast.
            isolatedInstance = loadContext.CreateInstance(GetType());
        }

        return isolatedInstance;
    }

    protected override void CreateCommands()
    {
        // In a non-Rhino host no commands are registered at all.
        if (IsNotRhinoHost())
            return;

        // The Command objects are built by the isolated instance and registered on this host-side
        // plugin.
        foreach (Command command in CreateCommandsCore())
            RegisterCommand(command);
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        if (IsNotRhinoHost())
        {
            // Success is still returned, so the host does not treat the plugin as failed to load;
            // it only prints the message.
            ReportUnsupportedHost();
            return LoadReturnCode.Success;
        }

        return LoadCore();
    }

    protected override void OnShutdown()
    {
        if (IsNotRhinoHost())
            return;

        ShutdownCore();
    }

    /// <summary>
    /// Always true, so WriteDocument runs on every save.
    /// </summary>
    protected override bool ShouldCallWriteDocument(FileWriteOptions options) => true;

    protected override void WriteDocument(RhinoDoc rhinoDoc, BinaryArchiveWriter archive, FileWriteOptions options)
    {
        // The base call runs before the host check, so it happens in every host.
        base.WriteDocument(rhinoDoc, archive, options);
        if (IsNotRhinoHost())
            return;

        WriteDocumentCore(rhinoDoc, archive);
    }

    protected override void ReadDocument(RhinoDoc rhinoDoc, BinaryArchiveReader archive, FileReadOptions options)
    {
        base.ReadDocument(rhinoDoc, archive, options);
        if (IsNotRhinoHost())
            return;

        ReadDocumentCore(rhinoDoc, archive, options);
    }

    // Core methods: outside PluginLoadContext the call is forwarded to the isolated instance.
    Command[] CreateCommandsCore() => PluginLoadContext.CheckAccess(GetType())
        ? []
        : (Command[])PluginLoadContext.Invoke(EnsureIsolated(), nameof(CreatePluginCommands), Type.EmptyTypes, []);

    /// <summary>
    /// `this` is passed so the isolated LoadPlugin receives the host-registered PlugIn object
    /// rather than its own uninitialized copy.
    /// </summary>
    LoadReturnCode LoadCore() => PluginLoadContext.CheckAccess(GetType())
        ? LoadReturnCode.Success
        : (LoadReturnCode)PluginLoadContext.Invoke(EnsureIsolated(), nameof(LoadPlugin), [typeof(PlugIn)], [this]);

    void ShutdownCore()
    {
        if (PluginLoadContext.CheckAccess(GetType()))
        {
            ShutdownPlugin();
            return;
        }

        // If the isolated instance was never created, there is nothing to shut down.
        if (isolatedInstance == null)
            return;

        PluginLoadContext.Invoke(isolatedInstance, nameof(ShutdownPlugin), Type.EmptyTypes, []);
    }

    void WriteDocumentCore(RhinoDoc rhinoDoc, BinaryArchiveWriter archive)
    {
        if (PluginLoadContext.CheckAccess(GetType()))
        {
            WritePluginDocument(rhinoDoc, archive);
            return;
        }

        if (isolatedInstance == null)
            return;

        // The exact parameter types select the overload. Invoke's search covers non-public
        // instance methods, so the protected override on the isolated type is found.
        PluginLoadContext.Invoke(
            isolatedInstance,
            nameof(WritePluginDocument),
            [typeof(RhinoDoc), typeof(BinaryArchiveWriter)],
            [rhinoDoc, archive]);
    }

    void ReadDocumentCore(RhinoDoc rhinoDoc, BinaryArchiveReader archive, FileReadOptions options)
    {
        if (PluginLoadContext.CheckAccess(GetType()))
        {
            ReadPluginDocument(rhinoDoc, archive, options);
            return;
        }

        // Reads are skipped until the isolated instance exists, matching the write path.
        if (isolatedInstance == null)
            return;

        PluginLoadContext.Invoke(
            isolatedInstance,
            nameof(ReadPluginDocument),
            [typeof(RhinoDoc), typeof(BinaryArchiveReader), typeof(FileReadOptions)],
            [rhinoDoc, archive, options]);
    }

    static bool IsNotRhinoHost()
    {
        // The product name is compared case-insensitively, so "rhino" and "RHINO" both count as
        // Rhino.
        HostUtils.GetCurrentProcessInfo(out var productName, out var version);
        return !productName.Equals("Rhino", StringComparison.InvariantCultureIgnoreCase);
    }

    // Kept in a separate, non-inlined method so the Rhino API reference is only
    // touched when this method actually runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void ReportUnsupportedHost() => RhinoApp.WriteLine(UIStrings.UserMessage_PluginHostIsNotSupported);
}
