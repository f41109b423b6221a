// Stand-in for RhinoCommon's Rhino.Commands (Command, Result, RunMode) and Rhino.PlugIns (PlugIn, LoadReturnCode,
// PlugInLoadTime): plug-ins register commands, the application runs them by English name.
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4 }

    public enum RunMode { Scripted = 1 }

    public abstract partial class Command
    {
        private static readonly List<Command> Registered = [];

        protected Command() { }

        public abstract string EnglishName { get; }
        public virtual string LocalName => EnglishName;
        public PlugIns.PlugIn? PlugIn { get; internal set; }
        public static IReadOnlyList<Command> RegisteredCommands => Registered;

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal static void Register(Command command) => Registered.Add(command);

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
            BeginCommand?.Invoke(this, new CommandEventArgs(this));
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
                EndCommand?.Invoke(this, new CommandEventArgs(this));
            }
            return result;
        }

        public static event EventHandler<CommandEventArgs>? BeginCommand;
        public static event EventHandler<CommandEventArgs>? EndCommand;
    }

    public partial class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(Command command) { CommandEnglishName = command.EnglishName; }

        public string CommandEnglishName { get; }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public enum PlugInLoadTime { AtStartup = 1, WhenNeeded = 2 }

    public abstract partial class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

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
            return OnLoad(ref errorMessage);
        }

        internal void Shutdown() => OnShutdown();
    }
}
