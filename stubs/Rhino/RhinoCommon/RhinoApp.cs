// Stand-in for RhinoCommon's Rhino.RhinoApp, Rhino.Runtime.HostUtils and Rhino.ApplicationSettings: the
// application's command line (printed to standard output), its UI thread (the thread that started the session; work
// from other threads is queued and run when the host pumps), idle and escape events, scripts that run commands.
using System.Collections.Concurrent;
using System.Drawing;
using Rhino.Commands;

namespace Rhino
{
    public static partial class RhinoApp
    {
        private static readonly BlockingCollection<Action> UiQueue = new();
        private static readonly Queue<string> ScriptInput = new();
        private static int uiThreadId = Environment.CurrentManagedThreadId;

        /// <summary>The host program's version string (set by the session).</summary>
        public static Version Version { get; internal set; } = new(8, 0);
        public static Version ExeVersion => Version;
        public static int SdkVersion => Version.Major * 10000 + Version.Minor;
        public static bool IsExiting { get; internal set; }
        public static bool IsClosing { get; internal set; }
        public static bool InvokeRequired => Environment.CurrentManagedThreadId != uiThreadId;
        /// <summary>Everything written to the command line, for the host and tests to read back.</summary>
        public static IList<string> CommandHistory { get; } = new List<string>();
        /// <summary>Asked for a typed answer when a prompt has no scripted input; null means no answer (cancel).</summary>
        internal static Func<string, string?>? PromptReader { get; set; }

        public static IntPtr MainWindowHandle() => IntPtr.Zero;

        public static void WriteLine(string message)
        {
            lock (CommandHistory) CommandHistory.Add(message);
            Console.WriteLine(message);
        }

        /// <summary>Runs the action on the UI thread: at once when called there, else queued until the host pumps.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (InvokeRequired)
            {
                UiQueue.Add(() => method.DynamicInvoke(args));
                return;
            }
            method.DynamicInvoke(args);
        }

        /// <summary>
        /// Runs a script: the first word names a command (English name, optionally with a leading "_" or "-"), the
        /// rest answers its prompts in order (a point is "x,y,z"; "!" cancels).
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            var words = script.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return false;
            if (echo) WriteLine($"Command: {script}");
            ScriptInput.Clear();
            foreach (var word in words.Skip(1)) ScriptInput.Enqueue(word);
            var result = Command.RunByName(words[0].TrimStart('_', '-'), RhinoDoc.ActiveDoc, RunMode.Scripted);
            ScriptInput.Clear();
            return result == Result.Success;
        }

        /// <summary>Sends keys to the command line: "!" cancels the running command (a running prompt returns Cancel).</summary>
        public static void SendKeystrokes(string characters, bool appendReturn)
        {
            lock (ScriptInput)
            {
                ScriptInput.Clear();
                ScriptInput.Enqueue(characters);
            }
        }

        internal static string? NextInput(string prompt)
        {
            lock (ScriptInput)
            {
                if (ScriptInput.Count > 0) return ScriptInput.Dequeue();
            }
            return PromptReader?.Invoke(prompt);
        }

        /// <summary>Makes the calling thread the UI thread.</summary>
        internal static void BindUiThread() => uiThreadId = Environment.CurrentManagedThreadId;

        /// <summary>Runs the queued UI work (waiting up to timeout for the first item); false when nothing ran.</summary>
        internal static bool PumpOnce(TimeSpan timeout)
        {
            if (!UiQueue.TryTake(out var action, timeout)) return false;
            action();
            while (UiQueue.TryTake(out action)) action();
            return true;
        }

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        internal static void RaiseInitialized() => Initialized?.Invoke(null, EventArgs.Empty);

        public static event EventHandler? Idle;
        public static event EventHandler? Initialized;

        // The plug-ins subscribe to these; nothing here presses Escape or changes the settings.
#pragma warning disable CS0067
        public static event EventHandler? EscapeKeyPressed;
        public static event EventHandler? AppSettingsChanged;
#pragma warning restore CS0067
    }
}

namespace Rhino.Runtime
{
    public static partial class HostUtils
    {
        public static bool RunningInNetCore => true;

        /// <summary>The name and version of the program this code runs in (the running process's, read for real).</summary>
        public static void GetCurrentProcessInfo(out string processName, out Version processVersion)
        {
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            processName = process.ProcessName;
            processVersion = RhinoApp.Version;
        }
    }
}

namespace Rhino.ApplicationSettings
{
    public enum PaintColor { PanelBackground = 6, TextEnabled = 7, TextDisabled = 8 }

    /// <summary>The application's colours: the stand-in's are the light theme's.</summary>
    public static partial class AppearanceSettings
    {
        private static readonly Dictionary<PaintColor, Color> PaintColors = new()
        {
            [PaintColor.PanelBackground] = Color.FromArgb(240, 240, 240),
            [PaintColor.TextEnabled] = Color.Black,
            [PaintColor.TextDisabled] = Color.Gray
        };

        public static Color SelectedObjectColor { get; set; } = Color.Yellow;
        public static Color GetPaintColor(PaintColor whichColor) => PaintColors.TryGetValue(whichColor, out var color) ? color : Color.White;
    }

    public static partial class ModelAidSettings
    {
        public static bool AutoGumballEnabled { get; set; } = true;
    }

    public static partial class FileSettings
    {
        /// <summary>The template document for new documents ("" = none).</summary>
        public static string TemplateFile { get; set; } = string.Empty;
    }
}
