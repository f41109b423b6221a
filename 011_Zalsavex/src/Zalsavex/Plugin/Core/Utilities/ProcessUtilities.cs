/*
 * Starts the given path through the operating system shell, which opens it with its associated
 * application.
 */
using System.Diagnostics;

namespace Zalsavex.Plugin.Core.Utilities
{
    public static class ProcessUtilities
    {
        public static void StartProcess(this string fileName)
        {
            var psi = new ProcessStartInfo(fileName) { UseShellExecute = true };

            Process.Start(psi);
        }
    }
}
