/*
 * Helps the plugin find and load its assemblies when the runtime cannot. Once RegisterDllOverrides
 * has been called, the resolver first reuses an assembly that is already loaded, then looks for
 * the DLL next to this assembly, then in a SHAREDITEMS folder beside that one.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Zalsavex.Plugin.Core
{
    public static class Core
    {
        public static string GetVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            return assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Each call adds the handler again, so it should run once, before any assembly that needs
        /// resolving is loaded.
        /// </summary>
        public static void RegisterDllOverrides()
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName requestedAssemblyName = new AssemblyName(args.Name);

            // Reusing a loaded match stops the same assembly from being loaded twice from
            // different paths, which would give two distinct copies of its types.
            Assembly alreadyLoadedAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(asm => AssemblyName.ReferenceMatchesDefinition(asm.GetName(), requestedAssemblyName));

            if (alreadyLoadedAssembly != null)
            {
                return alreadyLoadedAssembly;
            }

            string assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string assemblyPathInBothDirector = Path.Combine(assemblyLocation, requestedAssemblyName.Name + ".dll");
            if (File.Exists(assemblyPathInBothDirector))
            {
                return Assembly.LoadFrom(assemblyPathInBothDirector);
            }

            assemblyPathInBothDirector = Path.Combine(Path.Combine(assemblyLocation, "..", "SHAREDITEMS"), requestedAssemblyName.Name + ".dll");
            if (File.Exists(assemblyPathInBothDirector))
            {
                return Assembly.LoadFrom(assemblyPathInBothDirector);
            }
            // Returning null tells the runtime this handler could not resolve the assembly.
            return null;
        }
    }
}
