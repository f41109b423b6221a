// Stand-in for Rhino running a plug-in (does Rhino's part and no more): starts with a new document, loads the
// plug-ins named with --plugin (their PlugIn class: CreateCommands, OnLoad) and reports each load, then runs the
// registered commands typed on standard input (see "help") while it keeps the UI thread pumped and raises Idle.
// Start: dotnet run --project stubs/Rhino/RhinoHost -- --plugin <path to plug-in .dll> [--version 8.0]
using System.Collections.Concurrent;
using Rhino.StandIn;

namespace Rhino.StandIn.Host
{
    internal static class Program
    {
        private const string Help =
            "commands:\n" +
            "  run <command> [answers...]        run a command by English name; answers go to its prompts (a point is x,y,z)\n" +
            "  help | quit";

        private static readonly BlockingCollection<string> Input = new();

        private static int Main(string[] args)
        {
            var versionIndex = Array.IndexOf(args, "--version");
            var version = versionIndex >= 0 && versionIndex + 1 < args.Length ? Version.Parse(args[versionIndex + 1]) : new Version(8, 0);
            var plugIns = args.Select((a, i) => (a, i)).Where(p => p.a == "--plugin" && p.i + 1 < args.Length).Select(p => args[p.i + 1]).ToList();

            var reader = new Thread(() =>
            {
                string? line;
                while ((line = Console.ReadLine()) != null) Input.Add(line);
                Input.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            RhinoSession.Start(version, prompt =>
            {
                Console.WriteLine($"{prompt}:");
                return Input.TryTake(out var answer, Timeout.Infinite) ? answer.Trim() : null;
            });
            Console.WriteLine($"Rhino stand-in {version} ({Environment.ProcessPath})");

            foreach (var path in plugIns)
            {
                var (plugIn, result, error) = RhinoSession.LoadPlugIn(path);
                Console.WriteLine($"plug-in {Path.GetFileName(path)}: {result}{(string.IsNullOrEmpty(error) ? "" : " " + error)}");
                if (plugIn is not null)
                {
                    Console.WriteLine($"  commands: {string.Join(", ", Commands.Command.RegisteredCommands.Where(c => c.PlugIn == plugIn).Select(c => $"{c.EnglishName} ({c.LocalName})"))}");
                }
            }
            RhinoSession.Initialized();
            RhinoSession.Pump(TimeSpan.Zero);
            Console.WriteLine("Type \"help\" for commands.");

            while (!Input.IsCompleted)
            {
                if (!Input.TryTake(out var line, 100))
                {
                    RhinoSession.Pump(TimeSpan.Zero);
                    continue;
                }
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                Report(() => Execute(words));
                RhinoSession.Pump(TimeSpan.Zero);
            }

            RhinoSession.Quit();
            Console.WriteLine("Rhino stand-in closed.");
            return 0;
        }

        private static void Report(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Console.WriteLine($"error: {exception.GetType().Name}: {exception.Message}");
            }
        }

        private static void Execute(string[] words)
        {
            switch (words[0])
            {
                case "help": Console.WriteLine(Help); break;
                case "run": RhinoSession.RunCommand(string.Join(' ', words.Skip(1))); break;
                default: Console.WriteLine($"unknown command \"{words[0]}\" (type help)"); break;
            }
        }
    }
}
