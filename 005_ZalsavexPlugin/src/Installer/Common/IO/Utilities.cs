using System;
using System.IO;

namespace Zalsavex.Plugin.Installer.Common.IO
{
    /// <summary>
    /// Holds file system helpers that are not specific to plugins.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Copy the specified directory recursively.
        /// From: https://stackoverflow.com/questions/3822612/c-sharp-copy-the-entire-folder-from-one-place-to-the-other-using-namespace-ioas
        /// </summary>
        /// <param name="sourceDir">The directory to copy.</param>
        /// <param name="destinationDir">The directory destination where the files will be copied. 
        /// This directory will be created if it doesn't exits (also recursively).</param>
        /// <param name="recursive">If the copy needs to recursively copy the directory.</param>
        /// <exception cref="DirectoryNotFoundException"></exception>
        public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory.
            var dir = new DirectoryInfo(sourceDir);

            // Check if the source directory exists.
            if (!dir.Exists)
            {
                // Fails before anything is created, so a missing source leaves no empty
                // destination behind.
                throw new DirectoryNotFoundException(
                    "Source directory not found: " + dir.FullName);
            }

            // Cache directories before we start copying.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory.
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory.
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                // CopyTo without overwrite throws if the target file already exists. Copying into
                // a non-empty destination can therefore stop partway through.
                file.CopyTo(targetFilePath);
            }

            // If recursive and copying subdirectories, recursively call this method.
            if (recursive)
            {
                // Uses the subdirectory list taken before copying, so a destination nested inside
                // the source is not copied into itself.
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }
    }
}
