using System.Collections;
using System.Collections.Generic;
using Almetia.Core.Model;

namespace Zalsavex.Plugin.Core.Collections;

/// <summary>
/// Specialized list of IAlmetiaObject interfaces.
/// </summary>
public class AlmetiaObjects : IList<IAlmetiaObject>
{
    /// <summary>
    /// An empty set of AlmetiaObjects.
    /// </summary>
    public static readonly AlmetiaObjects Empty = new(System.Array.Empty<IAlmetiaObject>());

    /// <summary>
    /// May be the caller's own list, so changes show up on both sides.
    /// </summary>
    private readonly IList<IAlmetiaObject> objects;

    /// <summary>
    /// Creates a new instance of AlmetiaObjects.
    /// </summary>
    public AlmetiaObjects()
    {
        objects = new List<IAlmetiaObject>();
    }

    /// <summary>
    /// Creates a new instance of AlmetiaObjects based on a single provided object.
    /// </summary>
    public AlmetiaObjects(IAlmetiaObject almetiaObject)
    {
        // Throws on null, so the single-item form never holds a null entry.
        almetiaObject.ThrowIfNull(nameof(almetiaObject));
        objects = new List<IAlmetiaObject> { almetiaObject };
    }

    /// <summary>
    /// Creates a new instance of AlmetiaObjects based on the provided set of objects.
    /// </summary>
    public AlmetiaObjects(IList<IAlmetiaObject> almetiaObjects)
    {
        almetiaObjects.ThrowIfNull(nameof(almetiaObjects));
        // The list is wrapped, not copied, so the caller's list and this collection share all
        // changes.
        objects = almetiaObjects;
    }

    /// <summary>
    /// Returns an enumerator that iterates through the collection.
    /// </summary>
    public IEnumerator<IAlmetiaObject> GetEnumerator()
    {
        return objects.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// Retrieves or sets the IAlmetiaObject at the specified index.
    /// </summary>
    public IAlmetiaObject this[int index] { get => objects[index];
        // The setter follows the wrapped list's rules, so it throws when that list is read-only.
        set => objects[index] = value;
    }
    
    /// <summary>
    /// Gets the number of elements contained in the collection.
    /// </summary>
    public int Count => objects.Count;
    
    /// <summary>
    /// Gets a value indicating whether the collection is read-only.
    /// </summary>
    public bool IsReadOnly => objects.IsReadOnly;

    /// <summary>
    /// Delegates to the wrapped list of objects.
    /// </summary>
    public void Add(IAlmetiaObject item) => objects.Add(item);

    /// <summary>
    /// Delegates to the wrapped list of objects.
    /// </summary>
    public void Clear() => objects.Clear();
    
    /// <summary>
    /// Delegates to the wrapped list of objects.
    /// </summary>
    public bool Contains(IAlmetiaObject item) => objects.Contains(item);

    /// <summary>
    /// Delegates to the wrapped list of objects.
    /// </summary>
    public void CopyTo(IAlmetiaObject[] array, int arrayIndex) => objects.CopyTo(array, arrayIndex);

    /// <summary>
    /// Delegates to the wrapped list of objects.
    /// </summary>
    public int IndexOf(IAlmetiaObject item) => objects.IndexOf(item);
    
    /// <summary>
    /// Delegates to the wrapped list of objects.
    /// </summary>
    public void Insert(int index, IAlmetiaObject item) => objects.Insert(index, item);
    
    /// <summary>
    /// Delegates to the wrapped list of objects.
    /// </summary>
    public bool Remove(IAlmetiaObject item) => objects.Remove(item);
    
    /// <summary>
    /// Delegates to the wrapped list of objects.
    /// </summary>
    public void RemoveAt(int index) => objects.RemoveAt(index);
    
    /// <summary>
    /// Delegates to the wrapped list of objects and adds the items to the collection.
    /// </summary>
    public void AddRange(IEnumerable<IAlmetiaObject> collection)
    {
        // Items are added one at a time, so a read-only list throws on the first one.
        collection.ThrowIfNull(nameof(collection));
        
        foreach (var item in collection)
        {
            objects.Add(item);
        }
    }
}
