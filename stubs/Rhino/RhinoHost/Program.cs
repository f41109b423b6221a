// Stand-in for Rhino running a plug-in (does Rhino's part and no more): starts with a new document, loads the
// plug-ins named with --plugin (their PlugIn class: CreateCommands, OnLoad), optionally opens a document, then
// takes typed commands on standard input (see "help") while it keeps the UI thread pumped and raises Idle.
// Start: dotnet run --project stubs/Rhino/RhinoHost -- --plugin <path to plug-in .dll> [--version 8.0] [document.json]
using System.Collections.Concurrent;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.StandIn;
using Rhino.UI;

namespace Rhino.StandIn.Host
{
    internal static class Program
    {
        private const string Help =
            "commands:\n" +
            "  run <command> [answers...]        run a command by English name; answers go to its prompts (a point is x,y,z)\n" +
            "  new | open <file> | save <file> | close   document files (the stand-in's JSON format)\n" +
            "  add point <x,y,z> | add line <x,y,z> <x,y,z> | add box <x,y,z> <x,y,z> | add mesh <x,y,z> <x,y,z> <x,y,z>\n" +
            "  block <name> <object id>...       make a block definition from objects (they leave the model)\n" +
            "  insert <block name> <x,y,z>        place a block instance\n" +
            "  move <id> <dx,dy,dz> | rename <id> <name> | hide <id> | show <id> | delete <id> | select <id>\n" +
            "  units <UnitSystem> [scale]         change the model units (with scale: geometry is scaled)\n" +
            "  mouse down|move|up <x> <y>         a left mouse event in the active view | escape\n" +
            "  idle [seconds]                     pump the UI thread and raise Idle for a while (default 1 s)\n" +
            "  list | panels | quit";

        private static readonly BlockingCollection<string> Input = new();

        private static int Main(string[] args)
        {
            var versionIndex = Array.IndexOf(args, "--version");
            var version = versionIndex >= 0 && versionIndex + 1 < args.Length ? Version.Parse(args[versionIndex + 1]) : new Version(8, 0);
            var plugIns = args.Select((a, i) => (a, i)).Where(p => p.a == "--plugin" && p.i + 1 < args.Length).Select(p => args[p.i + 1]).ToList();
            var document = args.Where((a, i) => !a.StartsWith("--", StringComparison.Ordinal) && (i == 0 || !args[i - 1].StartsWith("--", StringComparison.Ordinal))).FirstOrDefault();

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
            // Rhino's UI platform for Eto, on which plug-ins create their panels.
            Eto.Platform.Initialize(new Eto.Wpf.Platform());
            // The Windows API libraries the plug-ins call (user32, kernel32): off Windows, their stand-ins beside the host.
            System.Runtime.Loader.AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
                System.Runtime.InteropServices.NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, $"lib{name}.so"), out var library) ? library : IntPtr.Zero;

            foreach (var path in plugIns)
            {
                var (plugIn, result, error) = RhinoSession.LoadPlugIn(path);
                Console.WriteLine($"plug-in {Path.GetFileName(path)}: {result}{(string.IsNullOrEmpty(error) ? "" : " " + error)}");
                if (plugIn is not null)
                {
                    Console.WriteLine($"  commands: {string.Join(", ", Commands.Command.RegisteredCommands.Where(c => c.PlugIn == plugIn).Select(c => $"{c.EnglishName} ({c.LocalName})"))}");
                }
            }
            Console.WriteLine($"  panels: {string.Join(", ", Panels.RegisteredPanelTypes.Select(t => t.Name))}");
            foreach (var handler in RhinoSession.DescribeEventHandlers()) Console.WriteLine($"  event {handler}");
            RhinoSession.Initialized();
            if (document is not null) Report(() => RhinoSession.Open(document));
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
            var doc = RhinoDoc.ActiveDoc!;
            switch (words[0])
            {
                case "help": Console.WriteLine(Help); break;
                case "run": RhinoSession.RunCommand(string.Join(' ', words.Skip(1))); break;
                case "new": RhinoSession.NewDocument(); Console.WriteLine("new document"); break;
                case "open": Console.WriteLine($"opened {RhinoSession.Open(words[1]).Path}{PlugInData(words[1])}"); break;
                case "save": RhinoSession.Save(words[1]); Console.WriteLine($"saved {doc.Path}{PlugInData(words[1])}"); break;
                case "close": RhinoSession.Close(); Console.WriteLine("closed"); break;
                case "add":
                    GeometryBase geometry = words[1] switch
                    {
                        "point" => new Point(P(words[2])),
                        "line" => new LineCurve(P(words[2]), P(words[3])),
                        "box" => Brep.CreateFromBox(new BoundingBox(new[] { P(words[2]), P(words[3]) }))!,
                        "mesh" => Triangle(P(words[2]), P(words[3]), P(words[4])),
                        _ => throw new ArgumentException($"unknown geometry {words[1]}")
                    };
                    Console.WriteLine($"added {doc.Objects.Add(geometry)}");
                    break;
                case "block":
                    var objects = words.Skip(2).Select(w => doc.Objects.FindId(Guid.Parse(w)) ?? throw new ArgumentException($"no object {w}")).ToList();
                    var index = doc.InstanceDefinitions.Add(words[1], string.Empty, Point3d.Origin, objects.Select(o => o.Geometry), objects.Select(o => o.Attributes));
                    objects.ForEach(o => doc.Objects.Delete(o, true));
                    Console.WriteLine(index < 0 ? "block name taken" : $"block {words[1]} ({doc.InstanceDefinitions[index]!.Id})");
                    break;
                case "insert":
                    var definition = doc.InstanceDefinitions.Find(words[1]) ?? throw new ArgumentException($"no block {words[1]}");
                    Console.WriteLine($"inserted {doc.Objects.AddInstanceObject(definition.Index, Transform.Translation((Vector3d)P(words[2])))}");
                    break;
                case "move": Console.WriteLine($"moved {doc.Objects.Transform(Guid.Parse(words[1]), Transform.Translation((Vector3d)P(words[2])), true)}"); break;
                case "rename":
                    var renamed = Find(doc, words[1]);
                    var attributes = renamed.Attributes.Duplicate();
                    attributes.Name = string.Join(' ', words.Skip(2));
                    doc.Objects.ModifyAttributes(renamed, attributes, true);
                    break;
                case "hide": doc.Objects.Hide(Find(doc, words[1]).Id, true); break;
                case "show": doc.Objects.Show(Find(doc, words[1]).Id, true); break;
                case "delete": Console.WriteLine(doc.Objects.Delete(Find(doc, words[1]), true) ? "deleted" : "not deleted"); break;
                case "select": doc.Objects.Select(Find(doc, words[1]).Id); break;
                case "units": doc.AdjustModelUnitSystem(Enum.Parse<UnitSystem>(words[1], true), words.Length > 2 && words[2] == "scale"); break;
                case "mouse":
                    var taken = RhinoSession.Mouse(words[1], MouseButton.Left, int.Parse(words[2], CultureInfo.InvariantCulture), int.Parse(words[3], CultureInfo.InvariantCulture));
                    Console.WriteLine(taken ? "mouse event taken by a plug-in" : "mouse event not taken");
                    break;
                case "escape": RhinoSession.EscapeKey(); break;
                case "idle":
                    var until = DateTime.UtcNow + TimeSpan.FromSeconds(words.Length > 1 ? double.Parse(words[1], CultureInfo.InvariantCulture) : 1);
                    while (DateTime.UtcNow < until) RhinoSession.Pump(TimeSpan.FromMilliseconds(50));
                    break;
                case "list":
                    Console.WriteLine($"{doc.Name} ({doc.ModelUnitSystem}, {doc.Objects.Count} objects{(doc.Modified ? ", modified" : "")})");
                    foreach (var obj in doc.Objects) Console.WriteLine($"  {obj.Id} {obj.GetType().Name} {obj.ObjectType} \"{obj.Name}\"{(obj.IsHidden ? " hidden" : "")}{(obj.IsSelected(false) != 0 ? " selected" : "")}");
                    foreach (var block in doc.InstanceDefinitions) Console.WriteLine($"  block {block.Name} ({block.ObjectCount} objects)");
                    break;
                case "panels":
                    foreach (var type in Panels.RegisteredPanelTypes) Console.WriteLine($"  {type.Name}: {(Panels.IsPanelVisible(type) ? "open" : "closed")}");
                    break;
                default: Console.WriteLine($"unknown command \"{words[0]}\" (type help)"); break;
            }
        }

        /// <summary>" (plug-in data: name N bytes, ...)" for the plug-ins' data a document file holds.</summary>
        private static string PlugInData(string path)
        {
            var data = DocumentFile.ReadPlugInData(path);
            return data.Count == 0 ? " (no plug-in data)" : $" (plug-in data: {string.Join(", ", data.Select(d => $"{RhinoSession.LoadedPlugIns.FirstOrDefault(p => p.Id == d.Key)?.Name ?? d.Key.ToString()} {d.Value.Length} bytes"))})";
        }

        private static RhinoObject Find(RhinoDoc doc, string id) => doc.Objects.FindId(Guid.Parse(id)) ?? throw new ArgumentException($"no object {id}");

        private static Point3d P(string text)
        {
            var v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);
        }

        private static Mesh Triangle(Point3d a, Point3d b, Point3d c)
        {
            var mesh = new Mesh();
            mesh.Vertices.AddVertices([a, b, c]);
            mesh.Faces.AddFace(0, 1, 2);
            return mesh;
        }
    }
}
