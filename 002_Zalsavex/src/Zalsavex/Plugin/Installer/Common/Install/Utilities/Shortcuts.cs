using System.Windows.Forms;

namespace Zalsavex.Plugin.Installer.Common.Install.Utilities
{
  /// <summary>
  /// Helper to create shortcuts (essentially a wrapper for the shell32 COM object).
  /// </summary>
  public static class Shortcuts
  {
		/// <summary>
		/// Create a .LNK shortcut in file save-on-disk format. The shortcut created points to the given
    /// executable and starts it with the given arguments.
		/// </summary>
		/// <param name="shortcutPath">Fully qualified file location where the shortcut is to be saved.</param>
		/// <param name="targetPath">Fully qualified path to executable that shortcut will execute.</param>
		/// <param name="description">Text to display when shortcut is selected.</param>
		/// <param name="workingDirectory">Fully qualified path to directory where shortcut will execute from.</param>
		/// <param name="arguments">Command line arguments.</param>
		public static void CreateShortcut(string shortcutPath, string targetPath, string description = null, string workingDirectory = null, string arguments = null)
    {
      // A ShellLink is created and set up through IShellLink. The path is always set, and each
      // optional field is set only when it is not null.
      var shellLink = (IShellLink)new ShellLink();
      shellLink.SetPath(targetPath);

      if (description != null)
        shellLink.SetDescription(description);

      if(workingDirectory != null) 
        shellLink.SetWorkingDirectory(workingDirectory);

      if(arguments != null)
        shellLink.SetArguments(arguments);

      // Save shortcut persistent to disk.
      ((IPersistFile)shellLink).Save(shortcutPath, false);
    }
  }
}
