namespace CommunityToolkit.HighPerformance.Helpers
{
    /// <summary>
    /// A strongly-typed action accepting an index.
    /// This delegate is used internally to work around the lack of constraints for generic function pointers in C#.
    /// It should not be considered part of the public API of the library, and is subject to changes at any time.
    /// </summary>
    public interface IAction
    {
        /// <summary>
        /// Executes the current action.
        /// </summary>
        /// <param name="i">The value to use for the first parameter for the method to invoke.</param>
        void Invoke(int i);
    }
}
