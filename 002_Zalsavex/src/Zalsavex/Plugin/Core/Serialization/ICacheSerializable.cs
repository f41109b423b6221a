using System.IO;

namespace Zalsavex.Plugin.Core.Serialization
{
    ///<summary>
    /// This interface allows a class to specify how it should be serialized/deserialized.
    /// </summary>
    public interface ICacheSerializable
    {
        /// <summary>
        /// This method implements how the object in memory writes to disk.
        /// </summary>
        /// <param name="writer"> The disk writer. </param>
        void WriteData(BinaryWriter writer);

        /// <summary>
        /// This method implements how the object in memory reads from disk.
        /// </summary>
        /// <param name="reader"> The disk reader. </param>
        /// <param name="arguments"> Additional arguments required for reading. </param>
        void GetData(BinaryReader reader, DeserializationArguments arguments);
    }
}
