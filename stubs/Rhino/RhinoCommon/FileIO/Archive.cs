// Stand-in for RhinoCommon's Rhino.FileIO archive types (BinaryArchiveWriter, BinaryArchiveReader, FileReadOptions,
// FileWriteOptions): a plug-in's document data is a byte stream of typed values, read back in the order written.
namespace Rhino.FileIO
{
    public partial class BinaryArchiveWriter
    {
        private readonly BinaryWriter writer;

        internal BinaryArchiveWriter(Stream stream) { writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true); }

        /// <summary>Starts the plug-in's data with a version chunk (major, minor).</summary>
        public void Write3dmChunkVersion(int major, int minor) { writer.Write(major); writer.Write(minor); }

        /// <summary>A length-prefixed byte array.</summary>
        public void WriteByteArray(IEnumerable<byte> value)
        {
            var bytes = value?.ToArray() ?? [];
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }

    public partial class BinaryArchiveReader
    {
        private readonly BinaryReader reader;

        internal BinaryArchiveReader(Stream stream) { reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true); }

        public void Read3dmChunkVersion(out int major, out int minor)
        {
            major = Read(reader.ReadInt32);
            minor = Read(reader.ReadInt32);
        }

        public byte[] ReadByteArray()
        {
            var length = Read(reader.ReadInt32);
            return Read(() => reader.ReadBytes(length));
        }

        private T Read<T>(Func<T> read)
        {
            try
            {
                return read();
            }
            catch (EndOfStreamException)
            {
                throw new IOException("Read past the end of the plug-in's document data.");
            }
        }
    }

    public partial class FileReadOptions
    {
        /// <summary>True when the file is opened as the document (not imported or referenced).</summary>
        public bool OpenMode { get; set; } = true;
    }

    public partial class FileWriteOptions
    {
    }
}
