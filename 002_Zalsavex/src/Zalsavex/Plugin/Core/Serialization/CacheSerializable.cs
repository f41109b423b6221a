using Zalsavex.Plugin.Core.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Zalsavex.Plugin.Core.Serialization
{
    /// <summary>
    /// Implements common methods for <see cref="ICacheSerializable"/>.
    /// </summary>
    /// <typeparam name="T">Type of <see cref="DeserializationArguments"/>.</typeparam>
    public abstract class CacheSerializable<T> : ICacheSerializable where T : DeserializationArguments
    {
        /// <summary>
        /// Writes data to cache.
        /// </summary>
        /// <param name="writer">The stream to write data.</param>
        protected abstract void WriteData(BinaryWriter writer);

        /// <summary>
        /// Reads cache data from the file.
        /// </summary>
        /// <param name="reader">The stream to read data.</param>
        /// <param name="arguments">The arguments used to deserialize cache.</param>
        protected abstract void GetData(BinaryReader reader, T arguments);

        /// <summary>
        /// Call all inheritor get data methods (based on <see cref="CacheVersionAttribute"/>) starting with the
        /// specified type (inheritor). Should be used inside <see cref="GetData"/> method with MethodInfo.GetCurrentMethod(),
        /// from which the type can be taken.
        /// </summary>
        /// <param name="type">The type of cached object being inherited from.</param>
        /// <param name="reader">Cache reader.</param>
        /// <param name="arguments">Deserialization arguments.</param>
        protected void InvokeGetDataMethod(Type type, BinaryReader reader, T arguments)
        {
            // If no reader has a version at or below the one read, nothing is invoked and the
            // object keeps its default values.
            GetTypeData(type, arguments.CacheVersion)?.Invoke(this, new object[] { reader, arguments });
        }

        void ICacheSerializable.WriteData(BinaryWriter writer)
        {
            writer.ThrowIfNull(nameof(writer));
            WriteData(writer);
        }

        void ICacheSerializable.GetData(BinaryReader reader, DeserializationArguments arguments)
        {
            reader.ThrowIfNull(nameof(reader));
            arguments.ThrowIfNull(nameof(arguments));
            // The cast throws InvalidCastException if the arguments are not the type this class
            // expects.
            GetData(reader, (T)arguments);
        }

        /// <summary>
        /// Finds the get data method with the highest cache version not newer than the specified one.
        /// </summary>
        /// <param name="type">The type to search methods in.</param>
        /// <param name="version">The cache version that was read.</param>
        /// <returns>The matching method or null.</returns>
        private static MethodInfo GetTypeData(Type type, int version)
        {
            // Only non-public instance methods are searched, so a versioned reader must be private
            // or protected to be found.
            return type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(m => Attribute.IsDefined(m, typeof(CacheVersionAttribute)))
                .Select(m => new
                {
                    Method = m,
                    m.GetCustomAttribute<CacheVersionAttribute>().CacheVersion
                })
                .OrderByDescending(mi => mi.CacheVersion)
                .FirstOrDefault(mi => mi.CacheVersion <= version)?.Method;
        }
    }
}
