using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Zalsavex.Plugin.Core.Serialization;

/// <summary>
/// Helper class providing methods to serialize custom objects to a <see cref="BinaryWriter"/> and read them from a <see cref="BinaryReader"/> stream.
/// </summary>
public static class SerializationHelper
{
    /// <summary>
    /// Write a collection of custom type objects at stream.
    /// </summary>
    /// <typeparam name="T">Custom serializable type.</typeparam>
    /// <param name="writer">The <see cref="BinaryWriter"/> instance.</param>
    /// <param name="inputCollection">The collection of custom objects.</param>
    /// <param name="writeMethod">The write method of the <typeparamref name="T"/> type to be used.</param>
    public static void WriteCollection<T>(BinaryWriter writer, IEnumerable<T> inputCollection, Action<BinaryWriter, T> writeMethod)
    {
        // This throws on null, so the null branch below, which writes a count of zero, is never
        // taken.
        inputCollection.ThrowIfNull(nameof(inputCollection));

        // When the writer or writeMethod is null, nothing is written at all, not even a count.
        if (writer is not null && writeMethod is not null)
        {
#pragma warning disable CA1062 // Validate arguments of public methods
            if (inputCollection is null)
            {
                writer.Write(0);
            }
            else
            {
                // The sequence is enumerated twice, once to count it and once to write it, so it
                // must give the same items both times.
                writer.Write(inputCollection.Count());
                foreach (T item in inputCollection)
                {
                    writeMethod(writer, item);
                }
            }
#pragma warning restore CA1062 // Validate arguments of public methods
        }
    }

    /// <summary>
    /// Read a collection of custom objects from stream.
    /// </summary>
    /// <typeparam name="T">Custom serializable type.</typeparam>
    /// <param name="reader">The <see cref="BinaryReader"/> instance.</param>
    /// <param name="readMethod">The read method of the <typeparamref name="T"/> type to be used.</param>
    /// <returns>The collection of custom objects.</returns>
    public static IEnumerable<T> ReadCollection<T>(BinaryReader reader, Func<BinaryReader, T> readMethod)
    {
        reader.ThrowIfNull(nameof(reader));
        readMethod.ThrowIfNull(nameof(readMethod));

        // The count is an Int32 prefix. A count of zero or less gives an empty list.
        var count = reader.ReadInt32();
        var list = new List<T>();
        for (var it = 0; it < count; it++)
        {
            list.Add(readMethod(reader));
        }

        return list;
    }

    /// <summary>
    /// Write a dictionary of custom type objects at stream.
    /// </summary>
    /// <typeparam name="TKey">Custom serializable type.</typeparam>
    /// <param name="writer">The <see cref="BinaryWriter"/> instance.</param>
    /// <param name="dictionary">Dictionary to be written.</param>
    /// <param name="keyWriter">Key writer action.</param>
    /// <param name="valueWriter">Value writer action.</param>
    public static void WriteDictionary<TKey, TValue>(BinaryWriter writer, IDictionary<TKey, TValue>? dictionary, Action<BinaryWriter, TKey> keyWriter, Action<BinaryWriter, TValue> valueWriter)
    {
        writer.ThrowIfNull(nameof(writer));
        keyWriter.ThrowIfNull(nameof(keyWriter));
        valueWriter.ThrowIfNull(nameof(valueWriter));

        // A null dictionary is written with a count of zero, so it reads back as an empty
        // dictionary, not null.
        if (dictionary == null)
        {
            writer.Write(0);
            return;
        }

        writer.Write(dictionary.Count);
        foreach (KeyValuePair<TKey, TValue> item in dictionary)
        {
            keyWriter(writer, item.Key);
            valueWriter(writer, item.Value);
        }
    }

    /// <summary>
    /// Read a collection of custom objects from stream.
    /// </summary>
    /// <typeparam name="TKey">Custom serializable type.</typeparam>
    /// <param name="reader">The <see cref="BinaryReader"/> instance.</param>
    /// <param name="version">The cache version.</param>
    /// <param name="keyReader">Key reader action.</param>
    /// <param name="valueReader">Value reader action.</param>
    /// <returns>Dictionary built from the read data.</returns>
    public static Dictionary<TKey, TValue> ReadDictionary<TKey, TValue>(BinaryReader reader, int version, Func<BinaryReader, int, TKey> keyReader, Func<BinaryReader, int, TValue> valueReader) where TKey : notnull
    {
        reader.ThrowIfNull(nameof(reader));
        keyReader.ThrowIfNull(nameof(keyReader));
        valueReader.ThrowIfNull(nameof(valueReader));

        var count = reader.ReadInt32();
        // A negative count makes the Dictionary constructor throw. A repeated key makes Add throw.
        var dictionary = new Dictionary<TKey, TValue>(count);
        for (var i = 0; i < count; i++)
        {
            TKey key = keyReader(reader, version);
            TValue value = valueReader(reader, version);
            dictionary.Add(key, value);
        }

        return dictionary;
    }
}

/// <summary>
/// Helper class providing methods to serialize custom objects to a <see cref="BinaryWriter"/> and read them from a <see cref="BinaryReader"/> stream.
/// </summary>
/// <typeparam name="T"><see cref="ICacheSerializable"/> derived type.</typeparam>
public static class SerializationHelper<T> where T : class, ICacheSerializable
{
    /// <summary>
    /// Write the <see cref="ICacheSerializable"/> object to output stream.
    /// </summary>
    /// <param name="writer">Binary writer instance.</param>
    /// <param name="item"><see cref="ICacheSerializable"/> derived class instance.</param>
    public static void WriteItem(BinaryWriter writer, T? item, bool writeNull = false)
    {
        writer.ThrowIfNull(nameof(writer));

        var isNull = item == null;
        // The type name is written only so the record layout stays the same. ReadItem reads it and
        // discards it.
        string typename = GetTypeName(item is not null ? item.GetType() : typeof(T));
        writer.Write(typename);

        // A null flag is written only when writeNull is set. The reader must pass the same value
        // as readNull or the stream falls out of step.
        if (writeNull)
        {
            writer.Write(isNull);
        }

        // If item is null and writeNull is false, only the type name is written. A reader would
        // then take the following bytes as this item's data.
        if (!isNull)
        {
            item!.WriteData(writer);
        }
    }

    /// <summary>
    /// Read the <see cref="ICacheSerializable"/> object from input stream.
    /// </summary>
    /// <param name="reader">Binary reader instance.</param>
    /// <param name="arguments">Deserialization arguments.</param>
    public static T? ReadItem(BinaryReader reader, DeserializationArguments arguments, bool readNull = false)
    {
        reader.ThrowIfNull(nameof(reader));
        arguments.ThrowIfNull(nameof(arguments));

        // The object is created without running any constructor, so GetData must set every field
        // it relies on.
        var source = (T)FormatterServices.GetUninitializedObject(typeof(T));
        return ReadItem(reader, source, arguments, readNull);
    }

    /// <summary>
    /// Read the <see cref="ICacheSerializable"/> object from input stream onto an existing object.
    /// </summary>
    /// <param name="reader">Binary reader instance.</param>
    /// <param name="preinitializedObject">The preinitialized object to deserialize onto.</param>
    /// <param name="arguments">Deserialization arguments.</param>
    /// <returns>The updated object.</returns>
    public static T? ReadItem(BinaryReader reader, T preinitializedObject, DeserializationArguments arguments, bool readNull = false)
    {
        reader.ThrowIfNull(nameof(reader));
        preinitializedObject.ThrowIfNull(nameof(preinitializedObject));
        arguments.ThrowIfNull(nameof(arguments));

        // Ignore typename
        reader.ReadString();

        var isNull = false;
        if (readNull)
        {
            isNull = reader.ReadBoolean();
        }

        if (isNull)
        {
            return default;
        }

        preinitializedObject.GetData(reader, arguments);

        return preinitializedObject;
    }

    /// <summary>
    /// Load a list of objects from stream.
    /// </summary>
    /// <param name="reader">Binary reader instance.</param>
    /// <param name="arguments">Deserialization arguments.</param>
    /// <returns>List of stored entries.</returns>
    public static IEnumerable<T> ReadItems(BinaryReader reader, DeserializationArguments arguments, bool readNull = false)
    {
        reader.ThrowIfNull(nameof(reader));
        arguments.ThrowIfNull(nameof(arguments));

        var list = new List<T>();
        var count = reader.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            T? obj = ReadItem(reader, arguments, readNull);
            // Entries stored as null are skipped, so the returned list can be shorter than the
            // count that was written.
            if (obj != null)
            {
                list.Add(obj!);
            }
        }

        return list;
    }

    /// <summary>
    /// Write a list of objects at a stream.
    /// </summary>
    /// <param name="writer"><see cref="BinaryWriter"/> instance.</param>
    /// <param name="items">Items to write.</param>
    public static void WriteItems(BinaryWriter writer, IEnumerable<T> items, bool writeNull = false)
    {
        writer.ThrowIfNull(nameof(writer));
        items.ThrowIfNull(nameof(items));

        writer.Write(items.Count());
        foreach (T item in items)
        {
            WriteItem(writer, item, writeNull);
        }
    }

    private static string GetTypeName(Type type)
    {
        var dataContractAttribute = type.GetCustomAttributes(typeof(DataContractAttribute), false).FirstOrDefault() as DataContractAttribute;
        // The DataContract Name is used when it is set and not empty; otherwise the CLR type name
        // is used.
        return string.IsNullOrEmpty(dataContractAttribute?.Name) ? type.Name : dataContractAttribute!.Name!;
    }
}
