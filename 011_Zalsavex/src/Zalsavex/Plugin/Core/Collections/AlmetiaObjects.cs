/*
 * Keeps an ordered list of IAlmetiaObject items and passes every list operation on to one inner
 * IList. The inner list is either a new List, a new List holding one given object, or the exact
 * list passed in. When a list is passed in, it is not copied, so changes made through either
 * reference show in both. The shared Empty instance wraps a zero-length array, so its IsReadOnly
 * is true and Add, Insert, Remove and Clear throw NotSupportedException through the array's IList
 * implementation.
 */
using System.Collections;
using System.Collections.Generic;
using Almetia.Core.Model;

namespace Zalsavex.Plugin.Core.Collections
{
    /// <summary>
    /// List of IAlmetiaObject that forwards every member to an inner list.
    /// </summary>
    public class AlmetiaObjects : IList<IAlmetiaObject>
    {
        /// <summary>
        /// Set once in a constructor and never replaced, so every member reads and writes this same
        /// list.
        /// </summary>
        private readonly IList<IAlmetiaObject> objects;

        public AlmetiaObjects()
        {
            this.objects = new List<IAlmetiaObject>();
        }

        public AlmetiaObjects(IAlmetiaObject almetiaObject)
        {
            almetiaObject.ThrowIfNull("almetiaObject");
            this.objects = new List<IAlmetiaObject>() { almetiaObject };
        }

        /// <summary>
        /// Wraps the caller's list directly, so its IsReadOnly value and its contents become those
        /// of this object.
        /// </summary>
        public AlmetiaObjects(IList<IAlmetiaObject> almetiaObjects)
        {
            almetiaObjects.ThrowIfNull("almetiaObjects");
            this.objects = almetiaObjects;
        }

        public IEnumerator<IAlmetiaObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IAlmetiaObject this[int index] { get => objects[index]; set => objects[index] = value; }

        public int Count => objects.Count;

        /// <summary>
        /// Reports the inner list's value, which is true for Empty because it wraps an array.
        /// </summary>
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

        /// <summary>
        /// Adds the items one at a time through the inner list's Add, so a read-only inner list
        /// throws on the first item; null items are accepted.
        /// </summary>
        public void AddRange(IEnumerable<IAlmetiaObject> collection)
        {
            collection.ThrowIfNull("collection");
            foreach (var item in collection)
                objects.Add(item);
        }

        /// <summary>
        /// One instance shared by all callers, so it cannot take new items.
        /// </summary>
        public static readonly AlmetiaObjects Empty = new AlmetiaObjects(System.Array.Empty<IAlmetiaObject>());
    }
}
