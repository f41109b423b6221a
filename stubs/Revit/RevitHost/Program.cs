// Stand-in for Revit loading an add-in (does Revit's part and no more): reads a .addin manifest, loads the named
// assemblies, calls IExternalApplication.OnStartup (reporting a failed start with its exception), prints what the
// add-ins registered, then takes typed commands on standard input (see "help").
// Start: dotnet run --project stubs/Revit/RevitHost -- <path to .addin> [--version 2024] [--open <document.json>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.StandIn.Host
{
    internal static class Program
    {
        private const string Help =
            "commands:\n" +
            "  open <document.json>               open a document file and make it active\n" +
            "  quit                               shut the add-ins down (OnShutdown) and exit";

        private static readonly List<(AddinEntry Entry, IExternalApplication Application)> Applications = new();
        private static readonly List<AddinEntry> Commands = new();

        private static int Main(string[] args)
        {
            var manifest = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
            if (manifest == null || !File.Exists(manifest))
            {
                Console.Error.WriteLine("usage: RevitHost <path to .addin> [--version 2024] [--open <document.json>]");
                return 2;
            }

            var versionIndex = Array.IndexOf(args, "--version");
            var version = versionIndex >= 0 && versionIndex + 1 < args.Length ? args[versionIndex + 1] : "2024";
            var session = RevitSession.Start(version, $"{version}.0 (stand-in)");
            Console.WriteLine($"Revit stand-in {version}: loading {Path.GetFullPath(manifest)}");
            var openIndex = Array.IndexOf(args, "--open");
            if (openIndex >= 0 && openIndex + 1 < args.Length)
            {
                // A document open before the add-ins load.
                Execute(session, "open", args[openIndex + 1]);
            }

            foreach (var entry in AddinEntry.Read(manifest))
            {
                Load(session, entry);
            }

            session.Initialize();
            PrintRegistrations(session);
            Console.WriteLine("Type \"help\" for commands.");

            // Revit's main thread: commands run on it, one typed line at a time.
            string? line;
            while ((line = Console.ReadLine()) != null && Command(session, line))
            {
            }

            foreach (var (entry, application) in Applications)
            {
                try
                {
                    Console.WriteLine($"{entry.FullClassName}.OnShutdown -> {application.OnShutdown(session.UIControlledApplication)}");
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"{entry.FullClassName}.OnShutdown failed: {exception}");
                }
            }

            return 0;
        }

        /// <summary>Runs one typed command; false for quit.</summary>
        private static bool Command(RevitSession session, string line)
        {
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }

            if (words[0] == "quit")
            {
                return false;
            }

            try
            {
                Execute(session, words[0], words.Length > 1 ? words[1].Trim() : string.Empty);
            }
            catch (Exception exception)
            {
                Console.WriteLine($"error: {exception.GetType().Name}: {exception.Message}");
            }

            return true;
        }

        private static void Load(RevitSession session, AddinEntry entry)
        {
            Console.WriteLine($"AddIn {entry.Type} \"{entry.Name}\" {entry.FullClassName} ({entry.AssemblyPath}) ClientId {entry.ClientId} VendorId {entry.VendorId}");
            IExternalApplication application;
            try
            {
                var assembly = AddinLoadContext.LoadAddin(entry.AssemblyPath);
                if (!entry.Type.Equals("Application", StringComparison.OrdinalIgnoreCase))
                {
                    // Command entries are only listed below; nothing here creates or runs them,
                    // unlike Revit, which runs them from its External Tools menu.
                    Commands.Add(entry);
                    return;
                }

                var type = assembly.GetType(entry.FullClassName, throwOnError: true)!;
                application = (IExternalApplication)Activator.CreateInstance(type)!;
                Applications.Add((entry, application));
            }
            catch (Exception exception)
            {
                Console.WriteLine($"loading {entry.FullClassName} failed: {exception}");
                return;
            }

            try
            {
                Console.WriteLine($"{entry.FullClassName}.OnStartup -> {application.OnStartup(session.UIControlledApplication)}");
            }
            catch (Exception exception)
            {
                // Revit reports the start of an add-in that throws as failed, with the exception.
                Console.WriteLine($"{entry.FullClassName}.OnStartup failed: {exception}");
            }
        }

        private static void PrintRegistrations(RevitSession session)
        {
            Console.WriteLine("Registered:");
            foreach (var tab in session.Ribbon.Tabs)
            {
                foreach (var panel in session.Ribbon.PanelsOf(tab))
                {
                    Console.WriteLine($"  ribbon tab \"{tab}\" panel \"{panel.Name}\"");
                    foreach (var button in panel.GetItems().OfType<PushButton>())
                    {
                        Console.WriteLine($"    button \"{button.Name}\" \"{button.ItemText}\" -> {button.ClassName} (availability {(button.AvailabilityClassName.Length > 0 ? button.AvailabilityClassName : "always")})");
                    }
                }
            }

            foreach (var pane in session.Panes)
            {
                Console.WriteLine($"  dockable pane \"{pane.Title}\" {pane.Id.Guid} ({pane.Provider.GetType().FullName})");
            }

            foreach (var handler in session.DescribeEventHandlers())
            {
                Console.WriteLine($"  event {handler}");
            }

            foreach (var command in Commands)
            {
                Console.WriteLine($"  external command {command.FullClassName} \"{command.Name}\"");
            }
        }

        private static void Execute(RevitSession session, string command, string argument)
        {
            switch (command)
            {
                case "help":
                    Console.WriteLine(Help);
                    break;
                case "open":
                    var opened = session.OpenAndActivate(argument);
                    Console.WriteLine($"opened \"{opened.Document.Title}\" ({new FilteredElementCollector(opened.Document).GetElementCount()} elements), active view {opened.ActiveView?.Name ?? "none"}");
                    break;
                default:
                    Console.WriteLine($"unknown command \"{command}\"\n{Help}");
                    break;
            }
        }
    }
}
