// Not a stand-in: binds the Windows desktop assembly names that the plug-ins were compiled against to the real
// assemblies of this machine (see DesktopAssemblies.targets), before the program's or test assembly's code runs.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace StandIn.DesktopAssemblies
{
    internal static class DesktopAssemblyResolver
    {
        [ModuleInitializer]
        internal static void Register() => AssemblyLoadContext.Default.Resolving += Resolve;

        private static Assembly? Resolve(AssemblyLoadContext context, AssemblyName name)
        {
            var path = name.Name switch
            {
                "System.Drawing.Common" => Path.Combine(AppContext.BaseDirectory, "System.Drawing.Common.dll"),
#if RESOLVE_MONO_WINFORMS
                "System.Windows.Forms" => "/usr/lib/mono/4.5/System.Windows.Forms.dll",
#endif
                _ => null
            };
            return path != null && File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        }
    }
}
