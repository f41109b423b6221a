// Stand-in for Grasshopper (stubs/Grasshopper): the component server. It loads a plug-in assembly as Grasshopper does
// (its GH_AssemblyInfo, then each GH_AssemblyPriority's PriorityLoad, then every component class it can create) and
// keeps the categories' icons and symbols.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Grasshopper.Kernel
{
    public sealed class GH_ComponentServer
    {
        private readonly List<GH_LoadedAssembly> assemblies = new();

        public IReadOnlyDictionary<string, Bitmap> CategoryIcons => categoryIcons;

        public IReadOnlyDictionary<string, char> CategorySymbols => categorySymbols;

        public IReadOnlyList<GH_LoadedAssembly> Assemblies => assemblies;

        private readonly Dictionary<string, Bitmap> categoryIcons = new();
        private readonly Dictionary<string, char> categorySymbols = new();

        public void AddCategoryIcon(string category, Bitmap icon) => categoryIcons[category] = icon;

        public void AddCategorySymbolName(string category, char symbol) => categorySymbols[category] = symbol;

        /// <summary>
        /// Loads a plug-in assembly (.gha or .dll) with its dependencies from its folder; assemblies the host already
        /// has (this kernel, RhinoCommon) are shared.
        /// </summary>
        public GH_LoadedAssembly LoadExternalAssembly(string path)
        {
            path = Path.GetFullPath(path);
            var assembly = new PluginLoadContext(path).LoadFromAssemblyPath(path);
            var types = assembly.GetTypes();
            var info = types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (GH_AssemblyInfo)Activator.CreateInstance(t)!).FirstOrDefault();
            var loaded = new GH_LoadedAssembly(assembly, info);
            assemblies.Add(loaded);

            foreach (var priorityType in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var priority = (GH_AssemblyPriority)Activator.CreateInstance(priorityType)!;
                loaded.Instruction = priority.PriorityLoad();
                if (loaded.Instruction == GH_LoadingInstruction.Abort)
                {
                    return loaded;
                }
            }

            foreach (var componentType in types.Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract
                         && t.IsPublic && t.GetConstructor(Type.EmptyTypes) != null))
            {
                loaded.Components.Add(new GH_ComponentProxy(componentType));
            }

            return loaded;
        }

        /// <summary>Finds a loaded component by its name, nickname or component Guid.</summary>
        public GH_ComponentProxy? FindComponent(string nameOrGuid) =>
            assemblies.SelectMany(a => a.Components).FirstOrDefault(c =>
                string.Equals(c.Name, nameOrGuid, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.NickName, nameOrGuid, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.Guid.ToString(), nameOrGuid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each plug-in loads in a context of its own, with the dependency versions it was built with; the host's own
    /// assemblies (this kernel, RhinoCommon, the System.Drawing.Common beside it, and WinForms, which the plug-in's folder
    /// lacks) come from the default context, so their types are one.
    /// </summary>
    internal sealed class PluginLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver resolver;
        private readonly string folder;

        internal PluginLoadContext(string path)
            : base(Path.GetFileNameWithoutExtension(path))
        {
            resolver = new AssemblyDependencyResolver(path);
            folder = Path.GetDirectoryName(path)!;
        }

        protected override Assembly? Load(AssemblyName name)
        {
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")))
            {
                return null;
            }

            // The plug-in's deps.json first, then its folder (what it lists as framework-provided is copied there too).
            var found = resolver.ResolveAssemblyToPath(name);
            if (found == null && Default.Assemblies.All(a => a.GetName().Name != name.Name))
            {
                found = Path.Combine(folder, name.Name + ".dll");
            }

            return found != null && File.Exists(found) ? LoadFromAssemblyPath(found) : null;
        }

        protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
        {
            var found = resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            return found == null ? IntPtr.Zero : LoadUnmanagedDllFromPath(found);
        }
    }

    public sealed class GH_LoadedAssembly
    {
        internal GH_LoadedAssembly(Assembly assembly, GH_AssemblyInfo? info)
        {
            Assembly = assembly;
            Info = info;
        }

        public Assembly Assembly { get; }

        public GH_AssemblyInfo? Info { get; }

        public GH_LoadingInstruction Instruction { get; internal set; }

        public List<GH_ComponentProxy> Components { get; } = new();
    }

    /// <summary>What the toolbar shows of a component, read from one instance made at load time.</summary>
    public sealed class GH_ComponentProxy
    {
        internal GH_ComponentProxy(Type type)
        {
            Type = type;
            var sample = CreateInstance();
            Name = sample.Name;
            NickName = sample.NickName;
            Description = sample.Description;
            Category = sample.Category;
            SubCategory = sample.SubCategory;
            Guid = sample.ComponentGuid;
            Exposure = sample.Exposure;
        }

        public Type Type { get; }

        public string Name { get; }

        public string NickName { get; }

        public string Description { get; }

        public string Category { get; }

        public string SubCategory { get; }

        public Guid Guid { get; }

        public GH_Exposure Exposure { get; }

        public GH_Component CreateInstance()
        {
            return (GH_Component)Activator.CreateInstance(Type)!;
        }
    }
}
