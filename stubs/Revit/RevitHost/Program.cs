// Stand-in for Revit loading an add-in (does Revit's part and no more): reads a .addin manifest, loads the named
// assemblies, calls IExternalApplication.OnStartup, prints what the add-ins registered, then takes typed commands on
// standard input (see "help"). Start: dotnet run --project stubs/Revit/RevitHost -- <path to .addin> [--version 2024] [--late] [--open <document.json>]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.StandIn.Host
{
    internal static class Program
    {
        private const string Help =
            "commands:\n" +
            "  press <button name or text>        press a ribbon button (runs its command if available)\n" +
            "  run <command class full name>      run an external command\n" +
            "  open <document.json>               open a document file and make it active\n" +
            "  change <element id> <param> <value> set a parameter in a transaction (raises DocumentChanged)\n" +
            "  view <view id or name>             activate a view of the active document (raises ViewActivated)\n" +
            "  select <element id>...             select elements (raises SelectionChanged)\n" +
            "  idle                               raise Idling and run the external events raised so far\n" +
            "  answer <TaskDialogResult>          answer the next task dialog (e.g. CommandLink1, Yes, Close)\n" +
            "  pick <element id> <x> <y> <z>      the point (feet) on an element the next pick prompt gets\n" +
            "  list                               list the elements of the active document\n" +
            "  close                              close the active document\n" +
            "  quit                               shut the add-ins down (OnShutdown) and exit";

        private static readonly List<(AddinEntry Entry, IExternalApplication Application)> Applications = new();
        private static readonly List<AddinEntry> Commands = new();

        private static int Main(string[] args)
        {
            var manifest = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
            if (manifest == null || !File.Exists(manifest))
            {
                Console.Error.WriteLine("usage: RevitHost <path to .addin> [--version 2024] [--late] [--open <document.json>]");
                return 2;
            }

            var versionIndex = Array.IndexOf(args, "--version");
            var version = versionIndex >= 0 && versionIndex + 1 < args.Length ? args[versionIndex + 1] : "2024";
            var session = RevitSession.Start(version, $"{version}.0 (stand-in)", isLateAddinLoading: args.Contains("--late"));
            Console.WriteLine($"Revit stand-in {version}: loading {Path.GetFullPath(manifest)}");
            var openIndex = Array.IndexOf(args, "--open");
            if (openIndex >= 0 && openIndex + 1 < args.Length)
            {
                // A document open before the add-ins load (with --late: an add-in loaded into a running session).
                Execute(session, "open", args[openIndex + 1]);
            }

            foreach (var entry in AddinEntry.Read(manifest))
            {
                Load(session, entry);
            }

            session.Initialize();
            PrintRegistrations(session);
            Console.WriteLine("Type \"help\" for commands.");

            // Revit's main thread: commands run on it, and so does the work others hand to its dispatcher while it waits
            // for the next command.
            var dispatcher = Dispatcher.CurrentDispatcher;
            var reader = new Thread(() =>
            {
                string? line;
                while ((line = Console.ReadLine()) != null && dispatcher.Invoke(() => Command(session, line)))
                {
                }

                dispatcher.InvokeShutdown();
            }) { IsBackground = true };
            reader.Start();
            Dispatcher.Run();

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

            if (session.PendingExternalEventCount > 0)
            {
                Console.WriteLine($"{session.PendingExternalEventCount} external event(s) pending: type \"idle\" to run them.");
            }

            return true;
        }

        private static void Load(RevitSession session, AddinEntry entry)
        {
            Console.WriteLine($"AddIn {entry.Type} \"{entry.Name}\" {entry.FullClassName} ({entry.AssemblyPath}) ClientId {entry.ClientId} VendorId {entry.VendorId}");
            try
            {
                var assembly = AddinLoadContext.LoadAddin(entry.AssemblyPath);
                if (!entry.Type.Equals("Application", StringComparison.OrdinalIgnoreCase))
                {
                    Commands.Add(entry);
                    return;
                }

                var type = assembly.GetType(entry.FullClassName, throwOnError: true)!;
                var application = (IExternalApplication)Activator.CreateInstance(type)!;
                Applications.Add((entry, application));
                Console.WriteLine($"{entry.FullClassName}.OnStartup -> {application.OnStartup(session.UIControlledApplication)}");
            }
            catch (Exception exception)
            {
                Console.WriteLine($"loading {entry.FullClassName} failed: {exception}");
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
                case "press":
                    var button = session.Ribbon.Buttons.FirstOrDefault(b => b.Name == argument || b.ItemText == argument)
                        ?? throw new ArgumentException($"no button \"{argument}\"");
                    if (button.AvailabilityClassName.Length > 0 &&
                        !session.IsCommandAvailable((IExternalCommandAvailability)CreateInstance(button.AssemblyName, button.AvailabilityClassName)))
                    {
                        Console.WriteLine($"button \"{button.Name}\" is disabled now");
                        break;
                    }

                    RunCommand(session, (IExternalCommand)CreateInstance(button.AssemblyName, button.ClassName));
                    break;
                case "run":
                    RunCommand(session, (IExternalCommand)CreateInstance(null, argument));
                    break;
                case "open":
                    var opened = session.OpenAndActivate(argument);
                    Console.WriteLine($"opened \"{opened.Document.Title}\" ({new FilteredElementCollector(opened.Document).GetElementCount()} elements), active view {opened.ActiveView?.Name ?? "none"}");
                    break;
                case "change":
                    Change(ActiveDocument(session), argument);
                    break;
                case "view":
                    var document = ActiveDocument(session);
                    var view = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                        .FirstOrDefault(v => v.Id.ToString() == argument || v.Name == argument) ?? throw new ArgumentException($"no view \"{argument}\"");
                    session.ActivateView(view);
                    Console.WriteLine($"active view {view.Id} \"{view.Name}\"");
                    break;
                case "select":
                    var ids = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(id => new ElementId(long.Parse(id, CultureInfo.InvariantCulture))).ToList();
                    (session.ActiveUIDocument ?? throw new InvalidOperationException("no document is open")).Selection.SetElementIds(ids);
                    Console.WriteLine($"selected {ids.Count} element(s)");
                    break;
                case "idle":
                    Console.WriteLine($"idle: {session.Idle()} external event(s) run");
                    break;
                case "pick":
                    var pick = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    RevitSession.PickNext(new ElementId((long)pick[0]), new XYZ(pick[1], pick[2], pick[3]));
                    break;
                case "answer":
                    RevitSession.AnswerNextTaskDialog(Enum.Parse<TaskDialogResult>(argument, ignoreCase: true));
                    break;
                case "list":
                    foreach (var element in new FilteredElementCollector(ActiveDocument(session)))
                    {
                        Console.WriteLine($"  {element.Id} {element.GetType().Name} \"{element.Name}\" {element.Category?.Name}");
                    }

                    break;
                case "close":
                    Console.WriteLine(session.CloseActiveDocument() ? "closed" : "no document is open");
                    break;
                default:
                    Console.WriteLine($"unknown command \"{command}\"\n{Help}");
                    break;
            }
        }

        private static Document ActiveDocument(RevitSession session) =>
            session.ActiveUIDocument?.Document ?? throw new InvalidOperationException("no document is open");

        private static void RunCommand(RevitSession session, IExternalCommand command)
        {
            var result = session.RunExternalCommand(command, out var message);
            Console.WriteLine($"{command.GetType().FullName} -> {result}{(string.IsNullOrEmpty(message) ? string.Empty : ": " + message)}");
        }

        /// <summary>Creates a class of a loaded add-in; with an assembly path, of that assembly.</summary>
        private static object CreateInstance(string? assemblyPath, string className)
        {
            var assemblies = assemblyPath != null ? new[] { AddinLoadContext.LoadAddin(assemblyPath) } : AddinLoadContext.Loaded.ToArray();
            var type = assemblies.Select(a => a.GetType(className)).FirstOrDefault(t => t != null)
                ?? throw new ArgumentException($"no class {className} in the loaded add-ins");
            return Activator.CreateInstance(type)!;
        }

        /// <summary>"change 100 Comments new text": sets the parameter in a transaction, as a user's edit would.</summary>
        private static void Change(Document document, string argument)
        {
            var parts = argument.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                throw new ArgumentException("change <element id> <parameter name> <value>");
            }

            var element = document.GetElement(new ElementId(long.Parse(parts[0], CultureInfo.InvariantCulture))) ?? throw new ArgumentException($"no element {parts[0]}");
            var parameter = element.LookupParameter(parts[1]) ?? throw new ArgumentException($"element {parts[0]} has no parameter \"{parts[1]}\"");
            using var transaction = new Transaction(document, "Modify parameter");
            transaction.Start();
            var set = parameter.StorageType switch
            {
                StorageType.Double => parameter.Set(double.Parse(parts[2], CultureInfo.InvariantCulture)),
                StorageType.Integer => parameter.Set(int.Parse(parts[2], CultureInfo.InvariantCulture)),
                StorageType.ElementId => parameter.Set(new ElementId(long.Parse(parts[2], CultureInfo.InvariantCulture))),
                _ => parameter.Set(parts[2]),
            };
            Console.WriteLine(set ? $"{parts[1]} of {element.Id} set; {transaction.Commit()}" : $"{parts[1]} not set; {transaction.RollBack()}");
        }
    }
}
