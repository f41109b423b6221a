// Stand-in for System.Drawing.Common (stubs/Grasshopper/SystemDrawing): images as ARGB pixels of a known size. An
// image read from a stream takes its size from the file's header (PNG, JPEG, GIF, BMP); its pixels are not decoded.
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;

namespace System.Drawing
{
    public abstract class Image : IDisposable
    {
        private protected Image(int width, int height)
        {
            Width = width;
            Height = height;
            Pixels = new int[width * height];
        }

        public int Width { get; }

        public int Height { get; }

        public Size Size => new(Width, Height);

        internal int[] Pixels { get; }

        public static Image FromStream(Stream stream) => new Bitmap(stream);

        public static Image FromStream(Stream stream, bool useEmbeddedColorManagement, bool validateImageData) => new Bitmap(stream);

        /// <summary>Writes the pixels as a PNG (the only format written).</summary>
        public void Save(Stream stream, ImageFormat format)
        {
            var raw = new MemoryStream();
            for (var y = 0; y < Height; y++)
            {
                raw.WriteByte(0);
                for (var x = 0; x < Width; x++)
                {
                    var argb = Pixels[y * Width + x];
                    raw.Write([(byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24)]);
                }
            }

            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, Width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
            header[8] = 8;
            header[9] = 6;
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            {
                raw.WriteTo(zlib);
            }

            stream.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
            WriteChunk(stream, "IHDR", header);
            WriteChunk(stream, "IDAT", compressed.ToArray());
            WriteChunk(stream, "IEND", []);
        }

        public void Dispose()
        {
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var buffer = new byte[12 + data.Length];
            BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, buffer.AsSpan(4));
            data.CopyTo(buffer, 8);
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(8 + data.Length), Crc32(buffer.AsSpan(4, 4 + data.Length)));
            stream.Write(buffer);
        }

        private static uint Crc32(ReadOnlySpan<byte> data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            }

            return ~crc;
        }
    }

    public sealed class Bitmap : Image
    {
        public Bitmap(int width, int height)
            : base(width, height)
        {
        }

        public Bitmap(Stream stream)
            : this(ReadSize(stream))
        {
        }

        private Bitmap(Size size)
            : base(size.Width, size.Height)
        {
        }

        /// <summary>The size from the header of a PNG, JPEG, GIF or BMP; anything else is not an image.</summary>
        private static Size ReadSize(Stream stream)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            var data = copy.ToArray();
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P')
            {
                return new Size(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)));
            }

            if (data.Length >= 10 && data[0] == (byte)'G' && data[1] == (byte)'I' && data[2] == (byte)'F')
            {
                return new Size(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6)), BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8)));
            }

            if (data.Length >= 26 && data[0] == (byte)'B' && data[1] == (byte)'M')
            {
                return new Size(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(18)), Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(22))));
            }

            for (var i = 2; data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8 && i + 9 < data.Length;)
            {
                var marker = data[i + 1];
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                {
                    return new Size(BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 7)), BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 5)));
                }

                i += 2 + BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 2));
            }

            throw new ArgumentException("Parameter is not valid.");
        }
    }

    public sealed class Icon : IDisposable
    {
        public Icon(Stream stream)
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class Graphics : IDisposable
    {
        private readonly Image target;

        private Graphics(Image target) => this.target = target;

        public static Graphics FromImage(Image image) => new(image);

        public void Clear(Color color) => Array.Fill(target.Pixels, color.ToArgb());

        /// <summary>Copies the source's pixels into the rectangle (nearest pixel when the sizes differ).</summary>
        public void DrawImage(Image image, int x, int y, int width, int height)
        {
            for (var row = 0; row < height; row++)
            {
                for (var column = 0; column < width; column++)
                {
                    var tx = x + column;
                    var ty = y + row;
                    if (tx < 0 || ty < 0 || tx >= target.Width || ty >= target.Height || image.Width == 0 || image.Height == 0)
                    {
                        continue;
                    }

                    target.Pixels[ty * target.Width + tx] = image.Pixels[row * image.Height / height * image.Width + column * image.Width / width];
                }
            }
        }

        /// <summary>
        /// A one-pixel line in the pen's colour from one point to the other (the Rhino stand-in's previews), clipped
        /// to the image first.
        /// </summary>
        public void DrawLine(Pen pen, PointF from, PointF to)
        {
            // The part of the line inside the image: t from start to end, narrowed by each edge.
            float dx = to.X - from.X, dy = to.Y - from.Y, start = 0, end = 1;
            foreach (var (p, q) in new[] { (-dx, from.X), (dx, target.Width - 1 - from.X), (-dy, from.Y), (dy, target.Height - 1 - from.Y) })
            {
                if (p == 0 ? q < 0 : !float.IsFinite(q / p))
                {
                    return;
                }

                if (p < 0)
                {
                    start = Math.Max(start, q / p);
                }
                else if (p > 0)
                {
                    end = Math.Min(end, q / p);
                }
            }

            var steps = (int)Math.Ceiling(Math.Max(Math.Abs(dx), Math.Abs(dy)) * Math.Max(end - start, 0));
            for (var step = 0; start <= end && step <= steps; step++)
            {
                var t = start + (end - start) * (steps == 0 ? 0 : step / (float)steps);
                var px = (int)Math.Round(from.X + dx * t);
                var py = (int)Math.Round(from.Y + dy * t);
                if (px >= 0 && py >= 0 && px < target.Width && py < target.Height)
                {
                    target.Pixels[py * target.Width + px] = pen.Color.ToArgb();
                }
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Drawing.Imaging
{
    public sealed class ImageFormat
    {
        private ImageFormat()
        {
        }

        public static ImageFormat Png { get; } = new();
    }
}
