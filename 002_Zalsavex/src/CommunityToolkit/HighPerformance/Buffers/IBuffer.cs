using System;
using System.Buffers;

namespace CommunityToolkit.HighPerformance.Buffers
{
    /// <summary>
    /// An interface for a memory area that can written to just like a <see cref="IBufferWriter{T}"/>,
    /// but also provides direct read access to the underlying data.
    /// </summary>
    /// <typeparam name="T">The type of items to store in the current buffer.</typeparam>
    public interface IBuffer<T> : IBufferWriter<T>
    {
        /// <summary>
        /// Gets the data written to the underlying buffer so far, as a <see cref="ReadOnlyMemory{T}"/>.
        /// </summary>
        ReadOnlyMemory<T> WrittenMemory { get; }

        /// <summary>
        /// Gets the data written to the underlying buffer so far, as a <see cref="ReadOnlySpan{T}"/>.
        /// </summary>
        ReadOnlySpan<T> WrittenSpan { get; }

        /// <summary>
        /// Gets the amount of data written to the underlying buffer so far.
        /// </summary>
        int WrittenCount { get; }

        /// <summary>
        /// Gets the total amount of space within the underlying buffer.
        /// </summary>
        int Capacity { get; }

        /// <summary>
        /// Gets the amount of space available that can still be written to without forcing the underlying buffer to grow.
        /// </summary>
        int FreeCapacity { get; }

        /// <summary>
        /// Clears the items in the current buffer.
        /// </summary>
        /// <remarks>This method effectively resets the current instance, allowing it to be reused.</remarks>
        void Clear();
    }
}
