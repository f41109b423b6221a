using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.HighPerformance.Buffers.Internals.Interfaces;

namespace CommunityToolkit.HighPerformance.Streams
{
    /// <summary>
    /// An interface for an object responsible for fetching <see cref="Span{T}"/> and <see cref="Memory{T}"/> instances.
    /// </summary>
    internal interface ISpanOwner
    {
        /// <summary>
        /// Gets the length of the memory managed by the current instance.
        /// </summary>
        int Length { get; }

        /// <summary>
        /// Gets the <see cref="Span{T}"/> wrapping the memory managed by the current instance.
        /// </summary>
        Span<byte> Span { get; }

        /// <summary>
        /// Gets the <see cref="Memory{T}"/> wrapping the memory managed by the current instance.
        /// </summary>
        Memory<byte> Memory { get; }
    }
}
