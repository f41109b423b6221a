/*
 * Wraps an IList of IAlmetiaObject and forwards every list member to it unchanged. On top of that
 * it adds only argument checks in the constructors and an AddRange that appends items one at a
 * time. The backing list is either a new List or the caller's own list. Count, IsReadOnly and any
 * exceptions thrown are therefore those of whichever list it holds.
 */
using System.Collections;
using System.Collections.Generic;
using Almetia.Core.Model;

namespace Zalsavex.Plugin.Core.Collections
{
  public class AlmetiaObjects : IList<IAlmetiaObject>
  {
    private readonly IList<IAlmetiaObject> objects;

    public AlmetiaObjects()
    {
      objects = new List<IAlmetiaObject>();
    }

    public AlmetiaObjects(IAlmetiaObject almetiaObject)
    {
      almetiaObject.ThrowIfNull(nameof(almetiaObject));

      objects = new List<IAlmetiaObject> { almetiaObject };
    }

    public AlmetiaObjects(IList<IAlmetiaObject> almetiaObjects)
    {
      almetiaObjects.ThrowIfNull(nameof(almetiaObjects));

      // The given list is kept by reference, not copied, so items added or removed through this
      // wrapper show up in the caller's list, and the other way round.
      objects = almetiaObjects;
    }

    public IEnumerator<IAlmetiaObject> GetEnumerator() => objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public IAlmetiaObject this[int index]
    {
      get => objects[index];
      set => objects[index] = value;
    }

    public int Count => objects.Count;
    public bool IsReadOnly => objects.IsReadOnly;

    public void Add(IAlmetiaObject item)
    {
      objects.Add(item);
    }

    public void Clear()
    {
      objects.Clear();
    }

    public bool Contains(IAlmetiaObject item)
    {
      return objects.Contains(item);
    }

    public void CopyTo(IAlmetiaObject[] array, int arrayIndex)
    {
      objects.CopyTo(array, arrayIndex);
    }

    public int IndexOf(IAlmetiaObject item)
    {
      return objects.IndexOf(item);
    }

    public void Insert(int index, IAlmetiaObject item)
    {
      objects.Insert(index, item);
    }

    public bool Remove(IAlmetiaObject item)
    {
      return objects.Remove(item);
    }

    public void RemoveAt(int index)
    {
      objects.RemoveAt(index);
    }

    public void AddRange(IEnumerable<IAlmetiaObject> collection)
    {
      collection.ThrowIfNull(nameof(collection));

      // Items are appended in enumeration order through Add on the backing list, with no filtering
      // of duplicates or nulls.
      foreach (var item in collection)
      {
        objects.Add(item);
      }
    }
  }
}
