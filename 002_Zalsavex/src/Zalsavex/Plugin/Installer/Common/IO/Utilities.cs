/*
 * Copies the files of one directory into another, creating the destination first. When recursive
 * is set, it repeats the copy for every subdirectory.
 */
using System.IO;

namespace Zalsavex.Plugin.Installer.Common.IO
{
  public class Utilities
  {
    public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
    {
      var dir = new DirectoryInfo(sourceDir);

      if (!dir.Exists)
      {
        throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);
      }

      // Subdirectories are listed before the destination is created, so a destination placed
      // inside the source is not picked up and copied into itself.
      var dirs = dir.GetDirectories();

      Directory.CreateDirectory(destinationDir);

      foreach (var file in dir.GetFiles())
      {
        var targetFilePath = Path.Combine(destinationDir, file.Name);
        // CopyTo without an overwrite flag throws an IOException if a file with that name already
        // exists in the destination.
        file.CopyTo(targetFilePath);
      }

      if (recursive)
      {
        foreach (var subDir in dirs)
        {
          var newDestinationDir = Path.Combine(destinationDir, subDir.Name);
          CopyDirectory(subDir.FullName, newDestinationDir, true);
        }
      }
    }
  }
}
