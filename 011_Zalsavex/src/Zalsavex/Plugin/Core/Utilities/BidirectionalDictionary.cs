using System.Collections;

namespace Zalsavex.Plugin.Core.Utilities;

/// <summary>
/// BidirectionalDictionary
/// </summary>
/// <typeparam name="T1">The type of the t1.</typeparam>
/// <typeparam name="T2">The type of the t2.</typeparam>
/// <seealso cref="System.Collections.Generic.IEnumerable{System.Collections.Generic.KeyValuePair{T1, T2}}"/>
public class BidirectionalDictionary<T1, T2> : IEnumerable<KeyValuePair<T1, T2>>
{
    private readonly bool sameType;
    private readonly Dictionary<T1, T2> forwardDict = new();
    private readonly Dictionary<T2, T1> reverseDict = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="BidirectionalDictionary{T1, T2}"/> class.
    /// </summary>
    public BidirectionalDictionary()
    {
        // When both types are equal, keys and values share one domain, so each is also checked
        // against the other side.
        if (typeof(T1) == typeof(T2))
            sameType = true;
    }

    /// <summary>
    /// Gets the count.
    /// </summary>
    /// <value>
    /// The count.
    /// </value>
    public int Count => forwardDict.Count;

    IEnumerator<KeyValuePair<T1, T2>> IEnumerable<KeyValuePair<T1, T2>>.GetEnumerator()
    {
        return forwardDict.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return forwardDict.GetEnumerator();
    }

    /// <summary>
    /// Adds the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="item2">The item2.</param>
    public void Add(T1 item, T2 item2)
    {
        if (sameType)
        {
            // For example, after Add(1, 2), Add(2, 3) is rejected because 2 is already a value.
            var reverseItem1 = (T2)(object)item!;
            var reverseItem2 = (T1)(object)item2!;
            if (forwardDict.ContainsKey(item) || (reverseItem2 is not null && forwardDict.ContainsKey(reverseItem2))
                                              || reverseDict.ContainsKey(item2) || (reverseItem1 is not null && reverseDict.ContainsKey(reverseItem1)))
                throw new ArgumentException("Duplicate key or value.");
        }
        else if (forwardDict.ContainsKey(item) || forwardDict.ContainsValue(item2) ||
                 reverseDict.ContainsKey(item2) || reverseDict.ContainsValue(item))
            throw new ArgumentException("Duplicate key or value.");

        // Both maps are updated together, which keeps them exact inverses.
        forwardDict.Add(item, item2);
        reverseDict.Add(item2, item);
    }

    /// <summary>
    /// Removes the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    public void Remove(T1 item)
    {
        // A missing key throws KeyNotFoundException before either map changes.
        var itemReverse = forwardDict[item];
        forwardDict.Remove(item);
        reverseDict.Remove(itemReverse);
    }

    /// <summary>
    /// Removes the reverse.
    /// </summary>
    /// <param name="item">The item.</param>
    public void RemoveReverse(T2 item)
    {
        // A missing value throws KeyNotFoundException before either map changes.
        var itemReverse = reverseDict[item];
        forwardDict.Remove(itemReverse);
        reverseDict.Remove(item);
    }

    /// <summary>
    /// Gets the reverse.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>
    /// The reverse.
    /// </returns>
    public T1 GetReverse(T2 item)
    {
        return reverseDict[item];
    }

    /// <summary>
    /// Gets the specified item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>
    /// A T2 result that represents a get.
    /// </returns>
    public T2 Get(T1 item)
    {
        return forwardDict[item];
    }

    /// <summary>
    /// Clears this instance.
    /// </summary>
    public void Clear()
    {
        forwardDict.Clear();
        reverseDict.Clear();
    }
}
