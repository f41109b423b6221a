// Part of the RhinoCommon stand-in, not of RhinoCommon: what the host program (stubs/Rhino/RhinoHost) calls to do
// Rhino's part: start the application, load plug-ins, run commands, pump the UI thread (queued work and Idle), and
// quit.
using System.Runtime.Loader;
using Rhino.Display;
using Rhino.PlugIns;

namespace Rhino.StandIn
{
    public static class RhinoSession
    {
        private static readonly List<PlugIn> PlugIns = [];

        /// <summary>Binds the calling thread as the UI thread and opens a new document with a Perspective view.</summary>
        public static RhinoDoc Start(Version version, Func<string, string?>? promptReader)
        {
            RhinoApp.BindUiThread();
            RhinoApp.Version = version;
            RhinoApp.PromptReader = promptReader;
            RhinoDoc.ActiveDoc?.Close();
            var doc = RhinoDoc.Create(null)!;
            doc.Views.Add("Perspective", DefinedViewportProjection.Perspective, new System.Drawing.Rectangle(0, 0, 800, 600), false);
            return doc;
        }

        /// <summary>Raises RhinoApp.Initialized once the plug-ins that load at start-up are loaded.</summary>
        public static void Initialized() => RhinoApp.RaiseInitialized();

        /// <summary>
        /// Loads the plug-in assembly (its dependencies are resolved from its folder), creates its PlugIn class and
        /// calls CreateCommands and OnLoad, as Rhino does at start-up.
        /// </summary>
        public static (PlugIn? PlugIn, LoadReturnCode Result, string Error) LoadPlugIn(string assemblyPath)
        {
            var fullPath = Path.GetFullPath(assemblyPath);
            var folder = Path.GetDirectoryName(fullPath)!;
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                var candidate = Path.Combine(folder, name.Name + ".dll");
                return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
            };
            var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(fullPath);
            var type = assembly.GetTypes().FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            if (type is null) return (null, LoadReturnCode.ErrorNoDialog, $"{assembly.GetName().Name} has no PlugIn class.");
            var plugIn = (PlugIn)Activator.CreateInstance(type)!;
            var (result, error) = Load(plugIn);
            return (plugIn, result, error);
        }

        /// <summary>Loads a created plug-in as Rhino does at start-up: CreateCommands, then OnLoad; once loaded, it is shut down on quit.</summary>
        private static (LoadReturnCode Result, string Error) Load(PlugIn plugIn)
        {
            LoadReturnCode result;
            string error;
            try
            {
                result = plugIn.Load(out error);
            }
            catch (Exception exception)
            {
                // As Rhino does, an exception from OnLoad fails the load instead of the application.
                (result, error) = (LoadReturnCode.ErrorNoDialog, $"{exception.GetType().Name}: {exception.Message}");
            }
            if (result == LoadReturnCode.Success) PlugIns.Add(plugIn);
            return (result, error);
        }

        public static bool RunCommand(string script) => RhinoApp.RunScript(script, echo: true);

        /// <summary>Runs the work queued for the UI thread (waiting up to timeout for some), then raises Idle.</summary>
        public static void Pump(TimeSpan timeout)
        {
            while (RhinoApp.PumpOnce(timeout)) timeout = TimeSpan.Zero;
            RhinoApp.RaiseIdle();
        }

        /// <summary>Closes the document and shuts the plug-ins down (OnShutdown), as Rhino does when it exits.</summary>
        public static void Quit()
        {
            RhinoApp.IsClosing = true;
            RhinoDoc.ActiveDoc?.Close();
            RhinoApp.IsExiting = true;
            foreach (var plugIn in PlugIns) plugIn.Shutdown();
        }
    }
}
