using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Zalsavex.Plugin.Installer.Common.Install.Utilities
{
    /// <summary>
    /// De-duplicate uncommon duplicate files.
    /// There are some issues when distributing large numbers of files:
    /// - there are a large number of duplicates, files common between versions, plugins and programs.
    /// - this duplication expands the distribution size considerably.
    /// - there is a limit to the length of the name of a file, and since we add the code version to the end of the file,
    ///   there is the potential to exceed the rw_fileio limit.
    ///   e.g. 'Newtonsoft.Json.resources.16385_281472836325376.DUP'
    /// This class checks for special files that indicate that they should be deduplicated, then reads the duplicate
    /// store, named as the code of the duplicate file, and reconstitutes the original filename, and data from the duplicate.
    /// The files are distributed with an embedded "_DUP_" tok which starts the name of the file and then the code and
    /// original filename.
    /// e.g. Instead of "Microsoft.Extensions.DependencyInjection.16385_8445388530312872149.DUP" we get:
    ///      "_DUP_16385_8445388530312872149_Microsoft.Extensions.DependencyInjection.dll".
    /// </summary>
    internal sealed class DuplicateFileReconstituter
    {
        private readonly ILogger logger;

        public DuplicateFileReconstituter(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Recursively process elements in searchPath, replacing files they find with special names,
        /// replacing the file with one from the duplicates store that has a name which matches.
        /// They contain revit #s or fragments of it.
        /// </summary>
        /// <param name="searchPath">The directory tree we want to reconstitute 'de-duplicated' DUP files.</param>
        /// <param name="duplicatesStorePath">The location of the duplicated files, these have a .DUP file extension.</param>
        public void RestoreDuplicates(string searchPath, string duplicatesStorePath)
        {
            logger.LogInformation("RestoreDuplicates: reconstituting directory {SearchPath} from the duplicates store of {DuplicatesStorePath}.",
            searchPath, duplicatesStorePath);

            if(!Directory.Exists(searchPath) || !Directory.Exists(duplicatesStorePath)) {
                throw new ArgumentException("Either the search path or the duplicates store path doesn't exist.");
            }

            string searchTok = "_DUP_";
            // This searches the whole tree, so marked files in nested folders are restored as
            // well. The list is taken once, before any renaming starts.
            string[] files = Directory.GetFiles(searchPath, $"{searchTok}*", SearchOption.AllDirectories);
            foreach (var filePath in files) {
                string fileName = Path.GetFileName(filePath);

                // Each deduplicated file has a name of the format _DUP_16385_8445388530312872149_Some.File.With.Extensions.dll.
                var match = Regex.Match(fileName, $"{searchTok}(\\d{{4,8}})_(\\w{{8,}}?)_");
                // A file that starts with the token but does not match the pattern is left
                // untouched, with no log entry or error.
                if (match.Success) {
                    // Get the various components of the name of the duplicate file.
                    string revitCode = match.Groups[1].Value;
                    string duplicateCode = match.Groups[2].Value;

                    // Get the window to the file system that we work in.
                    string searchDir = Path.GetDirectoryName(filePath);

                    // Get the duplicate file, and the path of the original.
                    string duplicateFilename = Path.Combine(duplicatesStorePath, $"{revitCode}_{duplicateCode}.DUP");
                    // Replace removes every occurrence of the prefix, not just the first one. For
                    // example, "_DUP_16385_abcdefgh_X.dll" becomes "X.dll".
                    string originalFileName = fileName.Replace($"{searchTok}{revitCode}_{duplicateCode}_", "");

                    logger.LogDebug("DeDuper: found match for source of {File} and duplicate file of {DuplicatePath}.", filePath, duplicateFilename);

                    // If a store file is missing, this throws and leaves any files restored
                    // earlier in the loop already renamed.
                    if(File.Exists(duplicateFilename) && searchDir != null) {
                        // Read in data from the duplicate and write it out to the original.
                        RestoreFileDataFromDuplicate(filePath, duplicateFilename);

                        // Set the name of dll with the revit code to the original name.
                        string updatedName = Path.Combine(searchDir, originalFileName);
                        // File.Move throws if a file with the original name already exists in that
                        // directory.
                        File.Move(filePath, updatedName);
                    }
                    else {
                        // Can't find the duplicate file.
                        throw new FileNotFoundException($"The duplicate file {duplicateFilename} doesn't exist.");
                    }
                }
            }
        }

        /// <summary>
        /// Read the duplicate file, write it out to the original.
        /// Maybe overwrite everything in the original file, no way to handle fragments.
        /// </summary>
        /// <param name="originalFile"></param>
        /// <param name="duplicateFile"></param>
        private static void RestoreFileDataFromDuplicate(string originalFile, string duplicateFile)
        {
            using var sourceStream = new FileStream(duplicateFile, FileMode.Open, FileAccess.Read);
            // FileMode.Open without truncation overwrites bytes from the start. If the marked file
            // is longer than the duplicate, its trailing bytes remain.
            using var destinationStream = new FileStream(originalFile, FileMode.Open, FileAccess.Write);
            sourceStream.CopyTo(destinationStream);
        }
    }
}
