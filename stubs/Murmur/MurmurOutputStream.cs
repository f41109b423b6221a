// Stand-in for the murmurhash package, which is not served: MurmurHash3 (x86_32, x64_128)
// written from the callers and the public-domain algorithm.
using System;
using System.IO;
using System.Security.Cryptography;

namespace Murmur
{
    /// <summary>
    /// A write-only stream that hashes everything written through it with MurmurHash3 and passes
    /// it on to the underlying stream (Stream.Null when only the hash is wanted). Reading Hash
    /// finalizes the hash; later writes still reach the underlying stream but no longer change it.
    /// </summary>
    public class MurmurOutputStream : Stream
    {
        private readonly Stream underlyingStream;
        private readonly HashAlgorithm algorithm;
        private byte[] hash;

        public MurmurOutputStream(Stream underlyingStream, uint seed = 0, bool managed = true,
            AlgorithmType type = AlgorithmType.Murmur128)
        {
            this.underlyingStream = underlyingStream ?? throw new ArgumentNullException(nameof(underlyingStream));
            algorithm = type == AlgorithmType.Murmur32
                ? MurmurHash.Create32(seed, managed)
                : MurmurHash.Create128(seed, managed);
        }

        /// <summary>
        /// The hash of all bytes written so far: 4 bytes for Murmur32, 16 for Murmur128.
        /// </summary>
        public byte[] Hash
        {
            get
            {
                if (hash == null)
                {
                    algorithm.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    hash = algorithm.Hash;
                }
                return (byte[])hash.Clone();
            }
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (hash == null)
            {
                algorithm.TransformBlock(buffer, offset, count, null, 0);
            }
            underlyingStream.Write(buffer, offset, count);
        }

        public override void Flush() => underlyingStream.Flush();

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                algorithm.Dispose();
                underlyingStream.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
