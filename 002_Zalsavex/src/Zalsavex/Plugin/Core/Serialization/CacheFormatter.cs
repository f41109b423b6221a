using Zalsavex.Plugin.Core.Extensions;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zalsavex.Plugin.Core.Serialization
{
    /// <summary>
    /// Provides methods for serializing and deserializing cache.
    /// </summary>
    public static class CacheFormatter
    {
        private const string CacheHeader = "AlmetiaMetadata";

        /// <summary>
        /// Writes target object into the stream.
        /// </summary>
        /// <param name="stream">The stream to write data into.</param>
        /// <param name="targetObject">The target object to write.</param>
        /// <param name="cacheVersion">The version of cache to write.</param>
        public static void Serialize<T>(Stream stream, T targetObject, int cacheVersion)
            where T : class, ICacheSerializable
        {
            stream.ThrowIfNull(nameof(stream));
            targetObject.ThrowIfNull(nameof(targetObject));

            // The stream is left open so the caller keeps ownership of it after the writer is
            // disposed.
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                // The header and version come before the object's fields, and Deserialize checks
                // them in the same order.
                writer.Write(CacheHeader);
                writer.Write(cacheVersion);
                targetObject.WriteData(writer);
            }
        }

        /// <summary>
        /// Gets deserialized object from stream.
        /// </summary>
        /// <param name="stream">The stream to read from.</param>
        /// <param name="deserializationArguments">The deserialization arguments.</param>
        /// <param name="latestCacheVersion">The current version of cache.</param>
        /// <returns>The deserialized object.</returns>
        public static T Deserialize<T>(Stream stream,
            DeserializationArguments deserializationArguments, int latestCacheVersion)
            where T : class, ICacheSerializable, new()
        {
            stream.ThrowIfNull(nameof(stream));
            deserializationArguments.ThrowIfNull(nameof(deserializationArguments));
            var deserializedObject = new T();
            Deserialize(stream, deserializedObject, deserializationArguments, latestCacheVersion);
            return deserializedObject;
        }

        /// <summary>
        /// Deserializes data from the stream and writes it into the target object.
        /// </summary>
        /// <param name="stream">The stream to read from.</param>
        /// <param name="targetObject">The existing object to write deserialized data to.</param>
        /// <param name="deserializationArguments">The deserialization arguments.</param>
        /// <param name="latestCacheVersion">The current version of cache.</param>
        public static void Deserialize<T>(Stream stream, T targetObject,
            DeserializationArguments deserializationArguments, int latestCacheVersion)
            where T : class, ICacheSerializable
        {
            stream.ThrowIfNull(nameof(stream));
            targetObject.ThrowIfNull(nameof(targetObject));
            deserializationArguments.ThrowIfNull(nameof(deserializationArguments));

            // The reader is not disposed, which leaves the caller's stream open, matching
            // Serialize.
            var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

            // Any stream that does not begin with the header string is rejected before the version
            // is read.
            if (reader.ReadString() != CacheHeader)
            {
                throw new System.Runtime.Serialization.SerializationException("The stream has invalid data.");
            }

            var streamCacheVersion = reader.ReadInt32();
            // Older versions are accepted and left to the versioned readers. Only a version newer
            // than this build supports is refused.
            if (streamCacheVersion > latestCacheVersion)
            {
                throw new System.Runtime.Serialization.SerializationException(
                    "Read version of cache is newer than the current one.");
            }

            // The version read from the stream is stored on the arguments so GetData can select a
            // matching reader.
            deserializationArguments.CacheVersion = streamCacheVersion;
            targetObject.GetData(reader, deserializationArguments);
        }
    }
}
