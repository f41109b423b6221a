namespace CommunityToolkit.HighPerformance.Helpers
{
    /// <summary>
    /// A strongly-typed action accepting two indices.
    /// This delegate is used internally to work around the lack of constraints for generic function pointers in C#.
    /// It should not be considered part of the public API of the library, and is subject to changes at any time.
    /// </summary>
    public interface IAction2D
    {
        /// <summary>
        /// Executes the current action.
        /// </summary>
        /// <param name="i">The value to use for the first parameter for the method to invoke.</param>
        /// <param name="j">The value to use for the second parameter for the method to invoke.</param>
        void Invoke(int i, int j);
    }
}
