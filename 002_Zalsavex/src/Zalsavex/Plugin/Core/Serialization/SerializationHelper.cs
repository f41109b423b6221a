using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Almetia.CacheFormat.WriteOrReadHandlers;

namespace Zalsavex.Plugin.Core.Serialization
{
	public static class SerializationHelper
	{
		/// <summary>
		/// Write a collection of items of type T to a binary stream.
		/// </summary>
		public static void WriteCollection<T>(BinaryWriter writer, IEnumerable<T> inputCollection, Action<BinaryWriter, T> writeMethod)
		{
			ValidationExtensions.ThrowIfNull(inputCollection, nameof(inputCollection));

			if (writer != null && writeMethod != null)
			{
				// Format: an Int32 count, then each item written by writeMethod.
				if (inputCollection == null)
				{
					writer.Write(0);
					return;
				}

				writer.Write(inputCollection.Count());
				foreach (T item in inputCollection)
				{
					writeMethod(writer, item);
				}
			}
		}


		public static IEnumerable<T> ReadCollection<T>(BinaryReader reader, Func<BinaryReader, T> readMethod)
		{
			ValidationExtensions.ThrowIfNull(reader, nameof(reader));
			ValidationExtensions.ThrowIfNull(readMethod, nameof(readMethod));

			// Expects the layout of WriteCollection: an Int32 count followed by that many items.
			int count = reader.ReadInt32();
			var result = new List<T>();
			for (int i=0; i < count; i++)
				result.Add(readMethod(reader));
			return result;
		}

		public static void WriteDictionary<TKey, TValue>(BinaryWriter writer, IDictionary<TKey, TValue> dictionary,
			Action<BinaryWriter, TKey> keyWriter, Action<BinaryWriter, TValue> valueWriter)
		{
			ValidationExtensions.ThrowIfNull(writer, nameof(writer));
			ValidationExtensions.ThrowIfNull(keyWriter, nameof(keyWriter));
			ValidationExtensions.ThrowIfNull(valueWriter, nameof(valueWriter));

			// A null dictionary is written as count 0, so it reads back as an empty dictionary,
			// not null.
			if (dictionary == null)
			{
				writer.Write(0);
				return;
			}

			writer.Write(dictionary.Count);
			foreach (var kvp in dictionary)
			{
				keyWriter(writer, kvp.Key);
				valueWriter(writer, kvp.Value);
			}
		}

		public static Dictionary<TKey, TValue> ReadDictionary<TKey, TValue>(BinaryReader reader,
			int version, Func<BinaryReader, int, TKey> keyReader, Func<BinaryReader, int, TValue> valueReader)
		{
			ValidationExtensions.ThrowIfNull(reader, nameof(reader));
			ValidationExtensions.ThrowIfNull(keyReader, nameof(keyReader));
			ValidationExtensions.ThrowIfNull(valueReader, nameof(valueReader));

			int count = reader.ReadInt32();
			// The count from the stream sets the initial capacity; a duplicate key makes Add
			// throw.
			var result = new Dictionary<TKey, TValue>(count);
			for(int i=0; i<count; i++)
				result.Add(keyReader(reader, version), valueReader(reader, version));
			return result;
		}
	}

	/// <summary>
	/// General helper for reading and writing generic items.
	/// Reflection to determined type
	/// </summary>
	/// <typeparam name="T">A cacheSerializable type</typeparam>
	public static class SerializationHelper<T> where T : class, ICacheSerializable
	{
		/// <summary>
		/// Write an item of type T and possibly a null type to the binary stream
		/// </summary>
		public static void WriteItem(BinaryWriter writer, T item, bool writeNull = false)
		{
			ValidationExtensions.ThrowIfNull(writer, nameof(writer));
			// Format per item: type name string, then a null flag only if writeNull, then the
			// item's data when not null. Reader and writer must agree on writeNull.
			var isNull = item == null;

			// A null item still writes a type name, taken from T, so the layout stays the same.
			var typeName = GetTypeName(item?.GetType() ?? typeof(T));
			writer.Write(typeName);

			if (writeNull)
				writer.Write(isNull);

			if (!isNull)
				item.WriteData(writer);
		}

		/// <summary>
		/// Reads an item of type T from the binary stream
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="readNull">Select if reader should expect to read a null variable</param>
		/// <returns></returns>
		public static T ReadItem(BinaryReader reader, DeserializationArguments arguments, bool readNull = false)
		{
			ValidationExtensions.ThrowIfNull(reader, nameof(reader));
			ValidationExtensions.ThrowIfNull(arguments, nameof(arguments));

			// Creates T without running any constructor; GetData must set every field it needs.
			T item = (T)FormatterServices.GetUninitializedObject(typeof(T));

			return ReadItem(reader, item, arguments, readNull);
		}

		/// <summary>
		/// Reads an item of type T from the reader into a prepared existing object
		/// </summary>
		public static T ReadItem(BinaryReader reader, T preinitializedObject, DeserializationArguments arguments, bool readNull = false)
		{
			ValidationExtensions.ThrowIfNull(reader, nameof(reader));
			ValidationExtensions.ThrowIfNull(preinitializedObject, nameof(preinitializedObject));
			ValidationExtensions.ThrowIfNull(arguments, nameof(arguments));

			//read the type name but don't need to do anything with it since we already know the type.
			reader.ReadString();

			bool isNull = false;

			if (readNull)
				isNull = reader.ReadBoolean();

			if (isNull)
				return null;

			//read data into item
			preinitializedObject.GetData(reader, arguments);
			return preinitializedObject;
		}

		/// <summary>
		/// Reads a collection of items of type T from the reader. ignoring any null values
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="readNull">Select if reader should expect to read a null variable</param>
		public static IEnumerable<T> ReadItems(BinaryReader reader, DeserializationArguments arguments, bool readNull = false)
		{
			ValidationExtensions.ThrowIfNull(reader, nameof(reader));
			ValidationExtensions.ThrowIfNull(arguments, nameof(arguments));

			var count = reader.ReadInt32();
			var items = new List<T>();

			for (int i = 0; i < count; i++)
			{
				var item = ReadItem(reader, arguments, readNull);
				// Null entries still count toward the stored count but are dropped, so the result
				// may be shorter than the count.
				if (item != null)
					items.Add(item);
			}

			return items;
		}

		/// <summary>
		/// Writes a collection of items of type T to the writer
		/// </summary>
		/// <param name="writeNull">Select if writer should write a null variable</param>
		public static void WriteItems(BinaryWriter writer, IEnumerable<T> items, bool writeNull = false)
		{
			ValidationExtensions.ThrowIfNull(writer, nameof(writer));
			ValidationExtensions.ThrowIfNull(items, nameof(items));

			writer.Write(items.Count());

			foreach (var item in items)
				WriteItem(writer, item, writeNull);
		}

		private static string GetTypeName(Type type)
		{
			// Uses the DataContract name when one is set, otherwise the class name.
			var attribute = type.GetCustomAttributes(typeof(DataContractAttribute), false).FirstOrDefault() as DataContractAttribute;

			if (attribute == null || string.IsNullOrEmpty(attribute.Name))
				return type.Name;

			return attribute.Name;
		}
	}
}
