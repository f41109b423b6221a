using System;
using System.Diagnostics.CodeAnalysis;

#nullable enable

namespace CommunityToolkit.HighPerformance.Buffers.Internals.Interfaces
{
    /// <summary>
    /// An interface for an object responsible for fetching <see cref="Memory{T}"/> instances.
    /// </summary>
    internal interface IMemoryManager
    {
        /// <summary>
        /// Gets a <see cref="Memory{T}"/> instance for the provided parameters.
        /// </summary>
        /// <typeparam name="T">The type of items to store in the requested memory area.</typeparam>
        /// <param name="offset">The target offset to use to retrieve a block in the current instance.</param>
        /// <param name="length">The minimum length for the requested memory area.</param>
        /// <returns>A <see cref="Memory{T}"/> instance with the requested data.</returns>
        [SuppressMessage("ReSharper", "ParameterHidesMember", Justification = "The parameters match those of the XML API docs")]
        Memory<T> GetMemory<T>(int offset, int length)
            where T : unmanaged;
    }
}
