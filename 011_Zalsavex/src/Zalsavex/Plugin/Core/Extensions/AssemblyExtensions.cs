using System;
using System.Diagnostics;
using System.Reflection;

namespace Zalsavex.Plugin.Core.Extensions
{
    // Extension methods for Assembly
    public static class AssemblyExtensions
    {
        public static string GetProductVersion(this Assembly assembly)
        {
            // Strip whatever is after the '+' in the product version
            return FileVersionInfo
                .GetVersionInfo(assembly.Location)
                .ProductVersion?.Split('+')[0] ?? assembly.GetAssemblyVersion().ToString();
        }

        public static Version GetAssemblyVersion(this Assembly assembly)
        {
            return assembly.GetName().Version ?? new Version(0, 0, 0, 0); // Fallback to default version
        }
    }
}
