using System.Diagnostics;

namespace Zalsavex.Plugin.Core.Utilities
{
	/// <summary>Provides functionality for managing operating system processes.</summary>
	public static class ProcessUtilities
	{
		/// <summary>Starts a new process from the specified executable file path or document name.</summary>
		/// <param name="fileName">The executable file path or document name.</param>
		public static void StartProcess(string fileName) =>
			Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
	}
}
