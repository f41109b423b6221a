/*
 * Round-trips an object through binary cache streams, with extra arguments on reading.
 */
using System.IO;

namespace Zalsavex.Plugin.Core.Serialization;

public interface ICacheSerializable
{
    void WriteData(BinaryWriter writer);

    void GetData(BinaryReader reader, DeserializationArguments arguments);
}
