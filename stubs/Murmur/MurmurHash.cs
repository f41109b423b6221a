// Stand-in for the murmurhash package, which is not served: MurmurHash3 (x86_32, x64_128)
// written from the callers and the public-domain algorithm.
using System;
using System.Security.Cryptography;

namespace Murmur
{
    /// <summary>
    /// Creates MurmurHash3 hash algorithms (non-cryptographic, for fast content and id hashing).
    /// </summary>
    public static class MurmurHash
    {
        /// <summary>
        /// MurmurHash3 x86_32: a 4-byte hash. <paramref name="managed"/> asks for the managed
        /// implementation, which is the only one there is; both values give the same hash.
        /// </summary>
        public static HashAlgorithm Create32(uint seed = 0, bool managed = true) => new Murmur32(seed);

        /// <summary>
        /// MurmurHash3 x64_128: a 16-byte hash, the same for the same input on every machine.
        /// </summary>
        public static HashAlgorithm Create128(uint seed = 0, bool managed = true) => new Murmur128X64(seed);
    }

    /// <summary>
    /// Shared block handling: input is cut into blocks of BlockSize bytes, the incomplete rest is
    /// kept until more input comes or the hash is finalized.
    /// </summary>
    internal abstract class MurmurBlockHash : HashAlgorithm
    {
        private readonly byte[] tail;
        private int tailLength;

        protected MurmurBlockHash(uint seed, int blockSize, int hashSizeBits)
        {
            Seed = seed;
            tail = new byte[blockSize];
            HashSizeValue = hashSizeBits;
            Initialize();
        }

        protected uint Seed { get; }

        protected long Length { get; private set; }

        public sealed override void Initialize()
        {
            tailLength = 0;
            Length = 0;
            Reset();
        }

        protected sealed override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            Length += cbSize;
            var blockSize = tail.Length;
            if (tailLength > 0)
            {
                var take = Math.Min(blockSize - tailLength, cbSize);
                Buffer.BlockCopy(array, ibStart, tail, tailLength, take);
                tailLength += take;
                ibStart += take;
                cbSize -= take;
                if (tailLength < blockSize)
                {
                    return;
                }
                Block(tail, 0);
                tailLength = 0;
            }

            while (cbSize >= blockSize)
            {
                Block(array, ibStart);
                ibStart += blockSize;
                cbSize -= blockSize;
            }

            if (cbSize > 0)
            {
                Buffer.BlockCopy(array, ibStart, tail, 0, cbSize);
                tailLength = cbSize;
            }
        }

        protected sealed override byte[] HashFinal() => Final(tail, tailLength);

        protected abstract void Reset();

        protected abstract void Block(byte[] data, int offset);

        protected abstract byte[] Final(byte[] rest, int restLength);

        protected static uint RotateLeft(uint x, int r) => (x << r) | (x >> (32 - r));

        protected static ulong RotateLeft(ulong x, int r) => (x << r) | (x >> (64 - r));

        protected static uint FMix(uint h)
        {
            h ^= h >> 16;
            h *= 0x85ebca6b;
            h ^= h >> 13;
            h *= 0xc2b2ae35;
            h ^= h >> 16;
            return h;
        }

        protected static ulong FMix(ulong k)
        {
            k ^= k >> 33;
            k *= 0xff51afd7ed558ccdUL;
            k ^= k >> 33;
            k *= 0xc4ceb9fe1a85ec53UL;
            k ^= k >> 33;
            return k;
        }

        /// <summary>
        /// Reads up to 8 bytes little-endian, whatever the machine's byte order.
        /// </summary>
        protected static ulong ReadLittleEndian(byte[] data, int offset, int count)
        {
            ulong value = 0;
            for (var i = count - 1; i >= 0; i--)
            {
                value = (value << 8) | data[offset + i];
            }
            return value;
        }

        protected static void WriteLittleEndian(ulong value, byte[] output, int offset, int count)
        {
            for (var i = 0; i < count; i++)
            {
                output[offset + i] = (byte)(value >> (8 * i));
            }
        }
    }

    internal sealed class Murmur32 : MurmurBlockHash
    {
        private const uint C1 = 0xcc9e2d51;
        private const uint C2 = 0x1b873593;
        private uint h1;

        public Murmur32(uint seed) : base(seed, 4, 32)
        {
        }

        protected override void Reset() => h1 = Seed;

        protected override void Block(byte[] data, int offset)
        {
            h1 ^= MixK1((uint)ReadLittleEndian(data, offset, 4));
            h1 = RotateLeft(h1, 13);
            h1 = h1 * 5 + 0xe6546b64;
        }

        protected override byte[] Final(byte[] rest, int restLength)
        {
            var h = h1;
            if (restLength > 0)
            {
                h ^= MixK1((uint)ReadLittleEndian(rest, 0, restLength));
            }
            h ^= (uint)Length;
            var result = new byte[4];
            WriteLittleEndian(FMix(h), result, 0, 4);
            return result;
        }

        private static uint MixK1(uint k1)
        {
            k1 *= C1;
            k1 = RotateLeft(k1, 15);
            return k1 * C2;
        }
    }

    internal sealed class Murmur128X64 : MurmurBlockHash
    {
        private const ulong C1 = 0x87c37b91114253d5UL;
        private const ulong C2 = 0x4cf5ad432745937fUL;
        private ulong h1;
        private ulong h2;

        public Murmur128X64(uint seed) : base(seed, 16, 128)
        {
        }

        protected override void Reset()
        {
            h1 = Seed;
            h2 = Seed;
        }

        protected override void Block(byte[] data, int offset)
        {
            h1 ^= MixK1(ReadLittleEndian(data, offset, 8));
            h1 = RotateLeft(h1, 27);
            h1 += h2;
            h1 = h1 * 5 + 0x52dce729;

            h2 ^= MixK2(ReadLittleEndian(data, offset + 8, 8));
            h2 = RotateLeft(h2, 31);
            h2 += h1;
            h2 = h2 * 5 + 0x38495ab5;
        }

        protected override byte[] Final(byte[] rest, int restLength)
        {
            ulong a = h1, b = h2;
            if (restLength > 8)
            {
                b ^= MixK2(ReadLittleEndian(rest, 8, restLength - 8));
            }
            if (restLength > 0)
            {
                a ^= MixK1(ReadLittleEndian(rest, 0, Math.Min(restLength, 8)));
            }

            a ^= (ulong)Length;
            b ^= (ulong)Length;
            a += b;
            b += a;
            a = FMix(a);
            b = FMix(b);
            a += b;
            b += a;

            var result = new byte[16];
            WriteLittleEndian(a, result, 0, 8);
            WriteLittleEndian(b, result, 8, 8);
            return result;
        }

        private static ulong MixK1(ulong k1)
        {
            k1 *= C1;
            k1 = RotateLeft(k1, 31);
            return k1 * C2;
        }

        private static ulong MixK2(ulong k2)
        {
            k2 *= C2;
            k2 = RotateLeft(k2, 33);
            return k2 * C1;
        }
    }
}
