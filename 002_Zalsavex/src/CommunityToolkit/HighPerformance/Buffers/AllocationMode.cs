namespace CommunityToolkit.HighPerformance.Buffers
{
    /// <summary>
    /// An <see langword="enum"/> that indicates a mode to use when allocating buffers.
    /// </summary>
    public enum AllocationMode
    {
        /// <summary>
        /// Allocates a buffer without clearing previous items. If there were previously allocated buffers and
        /// they were cleared (see <see cref="IBuffer{T}.Clear"/>), their buffers might be reused. Use this mode
        /// only when your code leverages the allocated data entirely and doesn't require it to be initialized.
        /// </summary>
        Default = 0,

        /// <summary>
        /// Allocates a buffer and clears its contents before returning it. This is more expensive than
        /// <see cref="Default"/>, but avoids the possibility of processing memory that has not been initialized.
        /// Use this mode if you don't leverage the data and instead you only use the allocated memory as
        /// a work area to write new data to, possibly without keeping track of the written items.
        /// </summary>
        Clear
    }
}
