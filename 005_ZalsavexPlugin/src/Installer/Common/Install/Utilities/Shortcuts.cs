/*
 * Creates a Windows shortcut file through the shell link COM object. It sets the target, applies
 * only the optional fields that are passed as non-null, then saves the file through IPersistFile.
 */
using System.Runtime.InteropServices.ComTypes;

namespace Zalsavex.Plugin.Installer.Common.Install.Utilities
{
    public static class Shortcuts
    {
        public static void CreateShortcut(string shortcutPath, string targetPath, string description = null, string workingDirectory = null, string arguments = null)
        {
            // Casting the COM object to IShellLink exposes the setters used below.
            var shellLink = (IShellLink)new ShellLink();

            shellLink.SetPath(targetPath);

            if (description != null)
                shellLink.SetDescription(description);

            if (workingDirectory != null)
                shellLink.SetWorkingDirectory(workingDirectory);

            if (arguments != null)
                shellLink.SetArguments(arguments);

            ((IPersistFile)shellLink).Save(shortcutPath, false);
        }
    }
}
