using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Zalsavex.Plugin.Core.Extensions;

/// <summary>
/// Provides extension methods for <see cref="IEnumerable{T}"/>.
/// </summary>
public static class IEnumerableExtensions
{
  /// <summary>
  /// Breaks the elements of a sequence into chunks of size at most <paramref name="size"/>.
  /// <para>
  /// Every chunk except the last will be of size <paramref name="size"/>.
  /// The last chunk will contain the remaining elements and may be of a smaller size.
  /// </para>
  /// </summary>
  /// <typeparam name="TSource">The type of elements in <paramref name="source"/>.</typeparam>
  /// <param name="source">The enumerable to chunkify.</param>
  /// <param name="size">
  /// The maximum size of each chunk. Must be at least 1.
  /// </param>
  /// <returns>A sequence of <see cref="IEnumerable{T}"/> arrays.</returns>
  public static IEnumerable<TSource[]> ToChunks<TSource>(
    this IEnumerable<TSource> source,
    int size)
  {
    // Validation runs eagerly here, before any iterator exists, so a null source or a size below 1
    // throws at the call rather than on the first MoveNext.
    source.ThrowIfNull(nameof(source));
    if (size < 1)
    {
      throw new ArgumentOutOfRangeException(nameof(size));
    }

    // Arrays take a path that copies slices by index, so no growing buffer is needed. An empty
    // array yields no chunks at all, never one empty chunk.
    if (source is TSource[] array)
    {
      return array.Length == 0
        ? Enumerable.Empty<TSource[]>()
        : ArrayChunkIterator(array, size);
    }

    // Every other sequence is read lazily, exactly once, through a single enumerator.
    return EnumerableChunkIterator(source, size);
  }

  /// <summary>
  /// Filters and monitors the elements of a sequence for cancellation.
  /// </summary>
  /// <typeparam name="TSource">The type of elements in <paramref name="source"/>.</typeparam>
  /// <param name="source">The sequence to filter and monitor for cancellation.</param>
  /// <param name="token">The <see cref="CancellationToken"/> that will be monitored for cancellation.</param>
  /// <returns>An <see cref="IEnumerable{T}"/> that contains all elements from <paramref name="source"/> until the given token is cancelled.</returns>
  /// <exception cref="ArgumentNullException"><paramref name="source"/> is <see langword="null"/>.</exception>
  /// <exception cref="OperationCanceledException"><paramref name="token"/> was cancelled.</exception>
  public static IEnumerable<TSource> WithCancellation<TSource>(
    this IEnumerable<TSource> source,
    CancellationToken token)
  {
    // The token is checked eagerly so a caller passing an already-cancelled token fails at once,
    // not on first enumeration.
    source.ThrowIfNull(nameof(source));

    token.ThrowIfCancellationRequested();

    return CancellableIterator(source, token);
  }

  /// <summary>Applies the specified <paramref name="action"/> to all elements of the sequence.</summary>
  /// <typeparam name="TSource">The type of elements of <paramref name="source"/>.</typeparam>
  /// <param name="source">A sequence of values to apply the specified action to.</param>
  /// <param name="action">The action to apply to each element.</param>
  public static void ForEach<TSource>(
    this IEnumerable<TSource> source,
    Action<TSource> action)
  {
    source.ThrowIfNull(nameof(source));
    action.ThrowIfNull(nameof(action));

    foreach (var element in source)
    {
      action(element);
    }
  }

  /// <summary>
  /// The token is checked before the enumerator is created and again before each element, so no
  /// element is yielded after cancellation. Elements already yielded stay with the caller.
  /// </summary>
  private static IEnumerable<TSource> CancellableIterator<TSource>(
    IEnumerable<TSource> source,
    CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();

    using var e = source.GetEnumerator();

    while (e.MoveNext())
    {
      cancellationToken.ThrowIfCancellationRequested();
      yield return e.Current;
    }
  }

  /// <summary>
  /// For example, 10 elements with size 4 give chunks of 4, 4 and 2. Each chunk is a fresh copy, so
  /// changing it leaves the source array untouched.
  /// </summary>
  private static IEnumerable<TSource[]> ArrayChunkIterator<TSource>(
    TSource[] source,
    int size)
  {
    var index = 0;

    while (index < source.Length)
    {
      var chunk = new ReadOnlySpan<TSource>(
        source,
        index,
        Math.Min(size, source.Length - index)).ToArray();

      // We know for sure that the chunk's length is at least one since size >= 1
      // and (array.Length - index) is at least one
      index += chunk.Length;

      yield return chunk;
    }
  }

  /// <summary>
  /// An empty source yields nothing. Chunks are fresh arrays, trimmed to the number of elements
  /// actually read.
  /// </summary>
  private static IEnumerable<TSource[]> EnumerableChunkIterator<TSource>(
    IEnumerable<TSource> source,
    int size)
  {
    using var enumerator = source.GetEnumerator();

    // Before allocating anything, make sure there's at least one element.
    if (enumerator.MoveNext())
    {
      // Now that we know we have at least one item, allocate an initial storage array. This is not
      // the final storage array, as we may not be able to fill it, and we don't want to waste space if
      // we don't need it. We start the size of the array at min(size, 4), as in the worst case we have
      // a size value > 0 and < 3, and we already know we have at least one item. In this case we
      // just start with an array of size 2 for the first chunk, as if we get to the point of needing
      // to resize, we will double the array size making it 4, which will be the next chunk size
      // expected by the caller. For values >= 4, the initial size will be 4, and we will typically double from there.
      var arraySize = Math.Min(size, 4);
      int i;
      // Each pass starts with Current already holding an unread element: the first from the
      // MoveNext above, later ones from the loop condition.
      do
      {
        var array = new TSource[arraySize];

        // Store the first item.
        array[0] = enumerator.Current;
        i = 1;

        // A size below 4 makes the first array exactly size long, so even the first chunk takes
        // the fixed-size branch.
        if (size != array.Length)
        {
          // This is the first chunk. As we fill the array, grow it as needed.
          for (; i < size && enumerator.MoveNext(); i++)
          {
            if (i >= array.Length)
            {
              // The unsigned arithmetic keeps doubling from overflowing when size is near
              // int.MaxValue. For example, with size 10 the array grows 4, 8, then 10.
              arraySize = (int)Math.Min((uint)size, 2 * (uint)array.Length);

              // The chunk is getting too large; grow it.
              Array.Resize(ref array, arraySize);
            }

            array[i] = enumerator.Current;
          }
        }
        else
        {
          // For all but the first chunk, the array will already be correctly sized.
          // We can just store into it until either it's full or MoveNext returns false.
          var local = array; // avoid bounds checks by using cached local (`array` is lifted to iterator object as a field)
          Debug.Assert(local.Length == size);
          for (; (uint)i < (uint)local.Length && enumerator.MoveNext(); i++)
          {
            local[i] = enumerator.Current;
          }
        }

        // Only a short final chunk is trimmed, so full chunks are returned without a second copy.
        if (i != array.Length)
        {
          Array.Resize(ref array, i);
        }

        // Once a chunk is longer than 4, arraySize has grown to size, so every later chunk is
        // allocated at exactly size.
        yield return array;
      }
      while (i >= size && enumerator.MoveNext());
    }
  }
}
