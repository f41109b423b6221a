namespace CommunityToolkit.HighPerformance.Helpers
{
    /// <summary>
    /// A strongly-typed <see langword="in"/> action accepting one parameter.
    /// This delegate is used internally to work around the lack of constraints for generic function pointers in C#.
    /// It should not be considered part of the public API of the library, and is subject to changes at any time.
    /// </summary>
    /// <typeparam name="T">The type of the parameter for the method to invoke.</typeparam>
    public interface IInAction<T>
    {
        /// <summary>
        /// Executes the current action.
        /// </summary>
        /// <param name="item">The <typeparamref name="T"/> instance to pass as parameter.</param>
        void Invoke(in T item);
    }
}
