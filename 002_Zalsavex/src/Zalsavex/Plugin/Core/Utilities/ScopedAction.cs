using System;

namespace Zalsavex.Plugin.Core.Utilities
{
	/// <summary>IDisposable wrapper for an action this to use within a using scope.</summary>
	public class ScopedAction : IDisposable
	{
		/// <summary>The action called on dispose.</summary>
		private readonly Action onDispose;

		/// <summary>
		/// Instantiates a new <see cref="ScopedAction"/>.
		/// </summary>
		/// <param name="onDispose">The action called on dispose.</param>
		public ScopedAction(Action onDispose)
		{
			// The action runs on every Dispose call, so disposing twice runs it twice. A null
			// action fails only when disposed.
			this.onDispose = onDispose;
		}
		
		/// <inheritdoc/>
		public void Dispose() => onDispose();
	}
}
