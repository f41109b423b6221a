// Stand-in for RhinoCommon's Rhino.Commands (Command, Result, RunMode) and Rhino.PlugIns (PlugIn, LoadReturnCode,
// PlugInLoadTime): plug-ins register commands, the application runs them by English name.
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5, ExitRhino = 0x0FFFFFFF }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract partial class Command
    {
        private static readonly List<Command> Registered = [];
        private static readonly Stack<Command> Running = new();

        protected Command() { }

        public abstract string EnglishName { get; }
        public virtual string LocalName => EnglishName;
        public Guid Id { get; } = Guid.NewGuid();
        public PlugIns.PlugIn? PlugIn { get; internal set; }
        public static IReadOnlyList<Command> RegisteredCommands => Registered;

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal static void Register(Command command) => Registered.Add(command);

        public static bool IsCommand(string name) => Registered.Any(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
        public static bool InCommand() => Running.Count > 0;
        public static string[] GetCommandStack() => Running.Select(c => c.EnglishName).ToArray();

        /// <summary>Runs the command registered under the English name, raising BeginCommand and EndCommand.</summary>
        internal static Result RunByName(string englishName, RhinoDoc? doc, RunMode mode)
        {
            var command = Registered.FirstOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
            if (command is null)
            {
                RhinoApp.WriteLine($"Unknown command: {englishName}");
                return Result.UnknownCommand;
            }
            return command.Run(doc!, mode);
        }

        internal Result Run(RhinoDoc doc, RunMode mode)
        {
            BeginCommand?.Invoke(this, new CommandEventArgs(this, Result.Success));
            Running.Push(this);
            var result = Result.Failure;
            try
            {
                result = RunCommand(doc, mode);
            }
            catch (Exception exception)
            {
                RhinoApp.WriteLine($"{EnglishName} failed: {exception.Message}");
            }
            finally
            {
                Running.Pop();
                EndCommand?.Invoke(this, new CommandEventArgs(this, result));
            }
            return result;
        }

        public static event EventHandler<CommandEventArgs>? BeginCommand;
        public static event EventHandler<CommandEventArgs>? EndCommand;
    }

    public partial class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(Command command, Result result) { CommandEnglishName = command.EnglishName; CommandLocalName = command.LocalName; CommandResult = result; }

        public string CommandEnglishName { get; }
        public string CommandLocalName { get; }
        public Result CommandResult { get; }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2, WhenNeededIgnoreDockingBars = 6, WhenNeededOrOptionsDialog = 10, WhenNeededOrTabbedDockBar = 18 }

    public abstract partial class PlugIn
    {
        private static readonly List<PlugIn> Loaded = [];

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        public Guid Id => GetType().GUID;
        public string Name => GetType().Assembly.GetName().Name ?? GetType().Name;
        public string Version => GetType().Assembly.GetName().Version?.ToString() ?? string.Empty;
        public string Assembly => GetType().Assembly.Location;
        public static IReadOnlyList<PlugIn> LoadedPlugIns => Loaded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        protected virtual void CreateCommands() { }

        /// <summary>Registers a command of this plug-in so it can be run by its English name.</summary>
        protected bool RegisterCommand(Commands.Command command)
        {
            command.PlugIn = this;
            Commands.Command.Register(command);
            return true;
        }

        protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;

        /// <summary>The base call writes nothing; overrides write the plug-in's document data.</summary>
        protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }

        protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }

        /// <summary>Loads the plug-in as the application does: commands first, then OnLoad.</summary>
        internal LoadReturnCode Load(out string errorMessage)
        {
            errorMessage = string.Empty;
            CreateCommands();
            var result = OnLoad(ref errorMessage);
            if (result == LoadReturnCode.Success) Loaded.Add(this);
            return result;
        }

        internal void Shutdown() => OnShutdown();
        internal bool CallShouldWriteDocument(FileWriteOptions options) => ShouldCallWriteDocument(options);
        internal void CallWriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) => WriteDocument(doc, archive, options);
        internal void CallReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) => ReadDocument(doc, archive, options);
    }
}
