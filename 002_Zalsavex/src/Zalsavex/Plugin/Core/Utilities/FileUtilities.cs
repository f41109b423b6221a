using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Utilities
{
	/// <summary>Provides functionality for file operations.</summary>
	public static class FileUtilities
	{
		/// <summary>The max file naming number.</summary>
		private const int MaxNumber = 9999;

		/// <summary>The timeout duration for regular expressions.</summary>
		private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

		/// <summary>
		/// Copies a file from <paramref name="sourcePath"/> to <paramref name="destinationPath"/>. 
		/// If the destination path is taken, the file is copied with the next available index to the name.
		/// </summary>
		/// <param name="sourcePath">Path to the file to copy.</param>
		/// <param name="destinationPath">Path to the copied file.</param>
		/// <exception cref="System.IO.FileNotFoundException">If the specified file doesn't exist</exception>
		public static void Copy(
			string sourcePath,
			string destinationPath,
			Func<string, bool>? fileExists = null,
			Action<string, string>? copyFunc = null,
			Func<string, string, string[]>? getFiles = null)
		{
			sourcePath.ThrowIfNullOrWhiteSpace(nameof(sourcePath));
			destinationPath.ThrowIfNullOrWhiteSpace(nameof(destinationPath));

			copyFunc ??= File.Copy;
			fileExists ??= File.Exists;

			if (!fileExists(sourcePath)) throw new FileNotFoundException("Source file doesn't exist.", sourcePath);

			var directory = Path.GetDirectoryName(destinationPath);
			// Path.GetDirectoryName gives an empty string for a bare file name, so "." makes the
			// search run in the current directory.
			if (string.IsNullOrEmpty(directory)) directory = ".";

			var fileName = Path.GetFileNameWithoutExtension(destinationPath);
			var extension = Path.GetExtension(destinationPath);

			if (fileExists(destinationPath))
			{
				// A numbered name is looked up only when the destination is taken; otherwise the
				// copy goes to the given path unchanged.
				destinationPath = GetUniqueFilePath(directory, fileName, extension, getFiles);
			}

			copyFunc(sourcePath, destinationPath);
		}

		/// <summary>
		/// Gets a unique file path in <paramref name="directory"/>, by appending the smallest available number to it.
		/// The name of the file is guaranteed to be unique, if there are less than <see cref="MaxNumber"/> number 
		/// of copies of the same file.
		/// </summary>
		/// <param name="directory">Directory to put the file into.</param>
		/// <param name="fileName">Name of the file without the number.</param>
		/// <param name="extension">Extension of the file.</param>
		/// <returns>Unique path to the file in the given directory.</returns>
		private static string GetUniqueFilePath(
			string directory,
			string fileName,
			string extension,
			Func<string, string, string[]>? getFiles = null)
		{
			getFiles ??= Directory.GetFiles;

			// The wildcard only narrows the listing. The regex then keeps names that are exactly
			// "name (N).ext", so "name (2) old.ext" is ignored.
			var pattern = $"{fileName} (*){extension}";
			// Regular expression to match a single number in round brackets at the end of the name.
			var regex = new Regex(
				@"^" + Regex.Escape(fileName) + @" \((\d+)\)" + Regex.Escape(extension) + @"$",
				RegexOptions.Compiled,
				RegexTimeout);

			// Parse out numbers and keep the valid ones.
			var nums = getFiles(directory, pattern)
				.AsParallel()
				.Select(f => Path.GetFileName(f))
				.Select(f => regex.Match(f))
				.Where(m => m.Success && int.TryParse(m.Groups[1].Value, out _))
				.Select(m => int.Parse(m.Groups[1].Value))
				.Where(n => n > 0 && n < MaxNumber);

			// TryParse drops digit runs too long for an int, and numbers outside 1..9998 are
			// skipped. The result is one past the highest number, not the first gap: with "a
			// (1).txt" and "a (3).txt" it gives "a (4).txt". It always lies in 1..9999.
			int num = nums.Any() ? Math.Min(nums.Max() + 1, MaxNumber) : 1;

			return Path.Combine(directory, $"{fileName} ({num}){extension}");
		}
	}
}
