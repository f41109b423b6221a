// Part of the Revit stand-in's host program: reads a .addin manifest and loads the add-in assemblies it names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Xml.Linq;

namespace Autodesk.Revit.StandIn.Host
{
    /// <summary>One AddIn entry of a manifest: Type (Application or Command), Assembly, FullClassName, ClientId...</summary>
    internal sealed record AddinEntry(string Type, string Name, string AssemblyPath, string FullClassName, string ClientId, string VendorId)
    {
        /// <summary>Reads every AddIn element of a manifest; an Assembly path that is not rooted is taken beside the manifest.</summary>
        public static IReadOnlyList<AddinEntry> Read(string manifestPath)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;
            var root = XDocument.Load(manifestPath).Root ?? throw new InvalidDataException("The manifest is empty.");
            return root.Elements("AddIn").Select(addIn =>
            {
                string Value(string name) => addIn.Element(name)?.Value.Trim() ?? string.Empty;
                var assembly = Value("Assembly").Replace('\\', Path.DirectorySeparatorChar);
                if (assembly.Length == 0 || Value("FullClassName").Length == 0)
                {
                    throw new InvalidDataException("An AddIn needs Assembly and FullClassName.");
                }

                return new AddinEntry(
                    addIn.Attribute("Type")?.Value ?? "Application",
                    Value("Name").Length > 0 ? Value("Name") : Value("Text"),
                    Path.IsPathRooted(assembly) ? assembly : Path.Combine(directory, assembly),
                    Value("FullClassName"),
                    Value("ClientId"),
                    Value("VendorId"));
            }).ToList();
        }
    }

    /// <summary>
    /// Loads an add-in and its dependencies from its own folder, as Revit does, while the Revit API assemblies stay the
    /// host's own (one RevitAPI/RevitAPIUI for host and add-ins), and so does System.Drawing, which Revit's desktop
    /// run-time brings (here the real one of stubs/DesktopAssemblies, not the add-in's copy of the package).
    /// </summary>
    internal sealed class AddinLoadContext : AssemblyLoadContext
    {
        private static readonly Dictionary<string, Assembly> Addins = new(StringComparer.OrdinalIgnoreCase);
        private readonly AssemblyDependencyResolver resolver;
        private readonly string directory;

        private AddinLoadContext(string assemblyPath)
            : base(Path.GetFileNameWithoutExtension(assemblyPath))
        {
            resolver = new AssemblyDependencyResolver(assemblyPath);
            directory = Path.GetDirectoryName(assemblyPath)!;
        }

        public static Assembly LoadAddin(string assemblyPath)
        {
            var fullPath = Path.GetFullPath(assemblyPath);
            if (!Addins.TryGetValue(fullPath, out var assembly))
            {
                Addins[fullPath] = assembly = new AddinLoadContext(fullPath).LoadFromAssemblyPath(fullPath);
            }

            return assembly;
        }

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            if (assemblyName.Name is "RevitAPI" or "RevitAPIUI" or "System.Drawing.Common")
            {
                return null;
            }

            var path = resolver.ResolveAssemblyToPath(assemblyName) ?? Path.Combine(directory, assemblyName.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }

        protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
        {
            var path = resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            return path != null ? LoadUnmanagedDllFromPath(path) : IntPtr.Zero;
        }
    }
}
