/*
 * Gives binary-cached objects a common base: the explicit ICacheSerializable entry points check
 * their arguments and forward to the abstract WriteData and GetData, casting the arguments to T. A
 * derived GetData may call InvokeGetDataMethod, which uses reflection to pick the reader method
 * matching the stored cache version and calls it with the same reader and arguments.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using Zalsavex.Plugin.Core;

namespace Zalsavex.Plugin.Core.Serialization
{
    /// <summary>
    /// Used to identify a type with methods which are respecting the CacheVersion mechanism,
    /// and giving support to <see cref="SerializationHelper"/> methods.
    /// </summary>
    /// <typeparam name="T"><see cref="DeserializationArguments"/> or a type derived from it.</typeparam>
    public abstract class CacheSerializable<T> : ICacheSerializable where T : DeserializationArguments
    {
        protected abstract void WriteData(BinaryWriter writer);
        protected abstract void GetData(BinaryReader reader, T arguments);

        protected void InvokeGetDataMethod(Type type, BinaryReader reader, T arguments)
        {
            // Picks the CacheVersion-marked method with the highest version not above
            // arguments.CacheVersion; with methods at 1, 3 and 5 and version 4, the version-3
            // method runs. With version 0, nothing qualifies, and nothing is invoked or read.
            GetTypeData(type, arguments.CacheVersion)
                ?.Invoke(this, new object[] { reader, arguments });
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

            // Throws InvalidCastException when arguments is not a T.
            GetData(reader, (T)arguments);
        }

        private static MethodInfo? GetTypeData(Type type, int version)
        {
            // Searches non-public instance methods only, so a marked public method is never found.
            return type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(m => Attribute.IsDefined(m, typeof(CacheVersionAttribute)))
                .Select(m => new
                {
                    Method = m,
                    CacheVersion = m.GetCustomAttribute<CacheVersionAttribute>().CacheVersion
                })
                .OrderByDescending(mi => mi.CacheVersion)
                .FirstOrDefault(mi => mi.CacheVersion <= version)
                ?.Method;
        }
    }
}
