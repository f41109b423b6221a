using Zalsavex.Plugin.Core.Extensions;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Zalsavex.Plugin.Core.Serialization
{
    /// <summary>
    /// Provides method to write Guid as byte array.
    /// </summary>
    public static class BinaryWriterExtensions
    {
        /// <summary>
        /// A Guid always serializes to exactly 16 bytes, and ReadGuid relies on that fixed length.
        /// </summary>
        private const int GuidArrayLength = 16;

        /// <summary>
        /// Writes Guid as byte array.
        /// </summary>
        /// <param name="writer">The stream to write data into.</param>
        /// <param name="guid">The Guid to write.</param>
        public static void Write(this BinaryWriter writer, Guid guid)
        {
            writer.ThrowIfNull(nameof(writer));
            writer.Write(guid.ToByteArray());
        }

        /// <summary>
        /// Reads Guid as byte array.
        /// </summary>
        /// <param name="reader">The stream to read Guid from.</param>
        /// <returns>The stored Guid.</returns>
        public static Guid ReadGuid(this BinaryReader reader)
        {
            reader.ThrowIfNull(nameof(reader));
            // A truncated stream gives fewer than 16 bytes, and the Guid constructor then throws
            // ArgumentException.
            return new Guid(reader.ReadBytes(GuidArrayLength));
        }
    }
}
