using System;
using System.IO;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Installer.Common.Install.Utilities
{
    /// <summary>
    /// A class designed to deduplicate the dupes that are inserted after a zip file is built.
    /// </summary>
    internal sealed class DuplicateFileReconstituter
    {
        /// <summary>
        /// Replaces placeholder files named _DUP_&lt;size&gt;_&lt;hash&gt;_&lt;name&gt; with
        /// content from the store, then renames them back to &lt;name&gt;.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Creates a new DuplicateFileReconstituter.
        /// </summary>
        public DuplicateFileReconstituter(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Loads the duplicates for the selected paths from the duplicates folders.
        /// </summary>
        /// <param name="searchPath">The path that contains the selectably filtered content files to be either dedup'd or have dupes reconstituted</param>
        /// <param name="duplicatesStorePath">The path that contains the paired directory of the duplicates store for the search path.</param>
        public void RestoreDuplicates(string searchPath, string duplicatesStorePath)
        {
            logger.LogInformation("RestoreDuplicates: reconstituting directory {SearchPath} from the duplicates store of {DuplicatesStorePath}.", searchPath, duplicatesStorePath);

            if (!Directory.Exists(searchPath) || !Directory.Exists(duplicatesStorePath))
            {
                throw new ArgumentException("Either the search path or the duplicates store path doesn't exist.");
            }

            string duplicatePrefix = "_DUP_";
            // Scans all subdirectories. Names with the prefix that do not match the pattern below
            // are left untouched.
            string[] filesToReplace = Directory.GetFiles(searchPath, duplicatePrefix + "*", SearchOption.AllDirectories);
            foreach (var file in filesToReplace)
            {
                // Extract DUP prefix name and check RegEx:
                string currentFileName = Path.GetFileName(file);
                // The size has 4 to 8 digits and the hash has 8 or more word characters. For example,
                // _DUP_12345_abcdef12_lib.dll maps to the store file 12345_abcdef12.DUP and is
                // restored as lib.dll.
                var match = Regex.Match(currentFileName, duplicatePrefix + @"(\d{4,8})_(\w{8,}?)_");
                if (match.Success)
                {
                    string currentFileSize = match.Groups[1].Value;
                    string currentFileHash = match.Groups[2].Value;
                    string? currentFileDirectory = Path.GetDirectoryName(file);
                    var duplicateFileNameInStorePath = Path.Combine(duplicatesStorePath, currentFileSize + "_" + currentFileHash + ".DUP");
                    // Replace removes every occurrence of the prefix, not just the leading one.
                    var truncatedOriginalFilename = currentFileName.Replace(duplicatePrefix + currentFileSize + "_" + currentFileHash + "_", "");
                    logger.LogDebug(message: "DeDuper: found match for source of {File} and duplicate file of {DuplicatePath}.", file, duplicateFileNameInStorePath);

                    if (File.Exists(duplicateFileNameInStorePath) && currentFileDirectory != null)
                    {
                        // Load bytes into dedup file from storage directory:
                        RestoreFileDataFromDuplicate(file, duplicateFileNameInStorePath);

                        // Move file to target location in zip folder.
                        string originalFilePath = Path.Combine(currentFileDirectory, truncatedOriginalFilename);
                        // Content is written before the rename, so a failed copy leaves the _DUP_
                        // name in place. The move throws if the target name already exists.
                        File.Move(file, originalFilePath);
                    }
                    else
                    {
                        // A missing store file aborts the whole restore. Files processed earlier
                        // stay restored.
                        throw new FileNotFoundException("The duplicate file " + duplicateFileNameInStorePath + " doesn't exist.");
                    }
                }
            }
        }

        private static void RestoreFileDataFromDuplicate(string originalFile, string duplicateFile)
        {
            using var fromFile = new FileStream(duplicateFile, FileMode.Open, FileAccess.Read);
            // Opens the file without truncating it. A placeholder longer than the stored file
            // keeps its trailing bytes.
            using var toFile = new FileStream(originalFile, FileMode.Open, FileAccess.Write);
            fromFile.CopyTo(toFile);
        }
    }
}
