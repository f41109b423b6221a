// Stand-in for Grasshopper (stubs/Grasshopper): the component server. It loads a plug-in assembly as Grasshopper does
// (its GH_AssemblyInfo, then each GH_AssemblyPriority's PriorityLoad, then every component class it can create) and
// keeps the categories' symbols.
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
        public IReadOnlyDictionary<string, char> CategorySymbols => categorySymbols;

        private readonly Dictionary<string, char> categorySymbols = new();

        /// <summary>The canvas's toolbar icon of a category; no toolbar here, so it is not kept.</summary>
        public void AddCategoryIcon(string category, Bitmap icon)
        {
        }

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
            var loaded = new GH_LoadedAssembly(info);
            foreach (var priorityType in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var priority = (GH_AssemblyPriority)Activator.CreateInstance(priorityType)!;
                loaded.Instruction = priority.PriorityLoad();
            }

            foreach (var componentType in types.Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract
                         && t.IsPublic && t.GetConstructor(Type.EmptyTypes) != null))
            {
                loaded.Components.Add(new GH_ComponentProxy(componentType));
            }

            return loaded;
        }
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
        internal GH_LoadedAssembly(GH_AssemblyInfo? info) => Info = info;

        public GH_AssemblyInfo? Info { get; }

        public GH_LoadingInstruction Instruction { get; internal set; }

        public List<GH_ComponentProxy> Components { get; } = new();
    }

    /// <summary>What the toolbar shows of a component, read from one instance made at load time.</summary>
    public sealed class GH_ComponentProxy
    {
        private readonly Type type;

        internal GH_ComponentProxy(Type type)
        {
            this.type = type;
            var sample = CreateInstance();
            Name = sample.Name;
            NickName = sample.NickName;
            Category = sample.Category;
            SubCategory = sample.SubCategory;
            Guid = sample.ComponentGuid;
        }

        public string Name { get; }

        public string NickName { get; }

        public string Category { get; }

        public string SubCategory { get; }

        public Guid Guid { get; }

        public GH_Component CreateInstance() => (GH_Component)Activator.CreateInstance(type)!;
    }
}
