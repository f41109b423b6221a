// Stand-in for Grasshopper (stubs/Grasshopper): one session of the host: the loaded plug-in, a document, and the
// results of the solves so far (so a later solve can take an earlier one's output, as a wire would).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.StandIn;

namespace Grasshopper.StandIn.Host
{
    public sealed class HostSession
    {
        /// <summary>Objects are read from JSON by their public properties; properties of span-holding types are left out.</summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        foreach (var property in info.Properties.Where(p => HoldsSpan(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType)).ToList())
                        {
                            info.Properties.Remove(property);
                        }
                    },
                },
            },
        };
        private readonly List<GH_Component> solved = new();

        public GH_Document Document { get; } = new();

        public GH_LoadedAssembly? Plugin { get; private set; }

        /// <summary>The components solved so far; solve number n is entry n - 1.</summary>
        public IReadOnlyList<GH_Component> Solved => solved;

        /// <summary>Starts Rhino (Grasshopper runs inside it; this thread is its UI thread) and loads the plug-in.</summary>
        public void Load(string path, TextWriter output)
        {
            RhinoSession.Start(new Version(8, 0), null);
            Plugin = Instances.ComponentServer.LoadExternalAssembly(path);
            var info = Plugin.Info;
            output.WriteLine($"Grasshopper stand-in: loaded {Path.GetFileName(path)}" +
                (info == null ? string.Empty : $": {info.Name} ({info.Id}) by {info.AuthorName} - {info.Description}"));
            output.WriteLine($"priority load: {Plugin.Instruction}; {Plugin.Components.Count} components");
        }

        public bool Execute(IReadOnlyList<string> words, TextWriter output)
        {
            try
            {
                switch (words[0])
                {
                    case "list":
                        List(output);
                        return true;
                    case "solve" when words.Count > 1:
                        return Solve(words[1], words.Skip(2).ToList(), output) != null;
                    default:
                        output.WriteLine($"unknown command: {string.Join(' ', words)} (type \"help\")");
                        return false;
                }
            }
            catch (Exception exception)
            {
                output.WriteLine($"error: {exception.GetType().Name}: {exception.Message}");
                return false;
            }
        }

        public void List(TextWriter output)
        {
            foreach (var proxy in Plugin!.Components.OrderBy(c => c.SubCategory).ThenBy(c => c.Name))
            {
                var component = proxy.CreateInstance();
                output.WriteLine($"{proxy.Category}/{proxy.SubCategory}: {proxy.Name} ({proxy.NickName}) {proxy.Guid}");
                output.WriteLine($"  in:  {string.Join(", ", component.Params.Input.Select(Describe))}");
                output.WriteLine($"  out: {string.Join(", ", component.Params.Output.Select(Describe))}");
            }
        }

        /// <summary>Solves the named component with the inputs (name=value words), then prints what it gives.</summary>
        public GH_Component? Solve(string name, IReadOnlyList<string> inputs, TextWriter output)
        {
            var proxy = Plugin!.Components.FirstOrDefault(c => Matches(c.Name, c.NickName, name))
                ?? Plugin.Components.FirstOrDefault(c => c.Guid.ToString().Equals(name, StringComparison.OrdinalIgnoreCase));
            if (proxy == null)
            {
                output.WriteLine($"no component named {name}");
                return null;
            }

            var component = proxy.CreateInstance();
            Document.AddObject(component);
            foreach (var input in inputs)
            {
                var split = input.IndexOf('=');
                var param = split > 0 ? component.Params.Input.FirstOrDefault(p => Matches(p.Name, p.NickName, input[..split])) : null;
                if (param == null)
                {
                    output.WriteLine($"{proxy.Name} has no input {(split > 0 ? input[..split] : input)}");
                    return null;
                }

                foreach (var value in Resolve(input[(split + 1)..]))
                {
                    if (!param.TryConvert(value, out var goo))
                    {
                        output.WriteLine($"input {param.NickName}: can't take {value}");
                        return null;
                    }

                    param.VolatileData.Add(goo);
                }
            }

            Document.NewSolution(component, () => RhinoSession.Pump(TimeSpan.Zero));
            solved.Add(component);
            Print(solved.Count, component, output);
            return component;
        }

        private IEnumerable<object?> Resolve(string value)
        {
            if (value.StartsWith('$') && value.IndexOf('.') is var dot and > 1 && int.TryParse(value[1..dot], out var number))
            {
                var source = solved[number - 1];
                var outputName = value[(dot + 1)..];
                var param = source.Params.Output.First(p => Matches(p.Name, p.NickName, outputName));
                return param.VolatileData.Cast<object?>();
            }

            if (value.StartsWith('@') && value.IndexOf('{') is var brace and > 1)
            {
                var typeName = value[1..brace];
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                    ?? throw new ArgumentException($"no type {typeName}");
                return new[] { JsonSerializer.Deserialize(value[brace..], type, JsonOptions) };
            }

            return new object?[] { value };
        }

        private void Print(int number, GH_Component component, TextWriter output)
        {
            output.WriteLine($"#{number} {component.Name} ({Document.SolutionCount} solutions so far)");
            if (!string.IsNullOrEmpty(component.Message))
            {
                output.WriteLine($"  message: {component.Message}");
            }

            foreach (var message in component.RuntimeMessages)
            {
                output.WriteLine($"  {message.Level}: {message.Text}");
            }

            foreach (var param in component.Params.Output)
            {
                output.WriteLine($"  {param.Name} ({param.NickName}): {param.VolatileData.Count} item(s)");
                foreach (var item in param.VolatileData)
                {
                    output.WriteLine($"    {item?.ToString() ?? "<null>"}");
                }
            }
        }

        private static bool HoldsSpan(Type type) => type.IsByRefLike || type.GetProperties().Any(p => p.PropertyType.IsByRefLike);

        private static bool Matches(string name, string nickname, string text) =>
            string.Equals(name, text, StringComparison.OrdinalIgnoreCase) || string.Equals(nickname, text, StringComparison.OrdinalIgnoreCase);

        private static string Describe(IGH_Param param) =>
            $"{param.Name} ({param.NickName}, {param.Type.Name}, {param.Access}{(param.Optional ? ", optional" : string.Empty)})";
    }
}
