/*
 * Tracks a set of objects, each tagged with a version Guid, for types that are also
 * cache-serializable. Versions are not stored per object. Instead each distinct Guid gets a small
 * integer index in versions, and objects maps each object to that index, so objects with the same
 * version share one index. Add, Update and AddOrUpdate differ only in whether the object must be
 * absent, must be present, or may be either.
 */
using System;
using System.Collections.Generic;

using Zalsavex.Plugin.Core.Serialization;

namespace Zalsavex.Plugin.Core.Collections
{
  public abstract class ExternalObjects<T> : CacheSerializable<DeserializationArguments> where T : class
  {
    protected Dictionary<T, int> objects;
    /// <summary>
    /// Maps each version Guid seen so far to the index it was given when first seen. Indices start
    /// at 0 and grow by one for each new Guid.
    /// </summary>
    protected Dictionary<Guid, int> versions;

    public int Count => objects.Count;
    public IEnumerable<T> Objects => objects.Keys;

    protected ExternalObjects()
    {
      objects = new Dictionary<T, int>();
      versions = new Dictionary<Guid, int>();
    }

    protected ExternalObjects(ExternalObjects<T> externalObjects)
    {
      objects = new Dictionary<T, int>(externalObjects.objects);
      versions = new Dictionary<Guid, int>(externalObjects.versions);
    }

    public void Add(T obj, Guid version)
    {
      if (objects.ContainsKey(obj))
      {
        throw new InvalidOperationException($"Objects already contain {obj} object.");
      }

      objects[obj] = AddOrGetVersionIndex(version);
    }

    public void Update(T obj, Guid version)
    {
      if (!objects.ContainsKey(obj))
      {
        throw new InvalidOperationException($"Objects does not contain {obj} object.");
      }

      objects[obj] = AddOrGetVersionIndex(version);
    }

    public void AddOrUpdate(T obj, Guid version)
    {
      objects[obj] = AddOrGetVersionIndex(version);
    }

    public bool Remove(T obj)
    {
      return objects.Remove(obj);
    }

    public void Clear()
    {
      objects.Clear();
      versions.Clear();
    }

    public bool Contains(T obj)
    {
      return objects.ContainsKey(obj);
    }

    public bool ContainsSame(T obj, Guid version)
    {
      // True only when the object is known and its stored index equals the index assigned to this
      // Guid. A Guid never seen gives false and is not added.
      return
        objects.TryGetValue(obj, out var index0) &&
        versions.TryGetValue(version, out var index1) &&
        index0 == index1;
    }

    private int AddOrGetVersionIndex(Guid version)
    {
      if (!versions.TryGetValue(version, out var index))
      {
        // Using the current count as the next index works because versions only grows between
        // clears. For example, with two Guids stored, a third gets index 2.
        index = versions.Count;
        versions.Add(version, index);
      }
      return index;
    }
  }
}
