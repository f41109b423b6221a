// Part of the Revit API stand-in, not of Revit's API: the image export's output. Nothing is rendered; a view is
// exported as a blank (white) PNG whose pixel size follows the export options as Revit's would: fitted to a pixel size
// along one direction, or the view's outline at the zoom and resolution asked (outlines in feet, model views at their scale).
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.StandIn
{
    internal static class BlankImage
    {
        public static (int Width, int Height) PixelSize(View view, ImageExportOptions options)
        {
            var outline = view.Outline;
            double width = Math.Max(outline.Max.U - outline.Min.U, 1e-3), height = Math.Max(outline.Max.V - outline.Min.V, 1e-3);
            if (options.ZoomType == ZoomFitType.FitToPage)
            {
                return options.FitDirection == FitDirectionType.Horizontal
                    ? (options.PixelSize, Math.Max(1, (int)Math.Round(options.PixelSize * height / width)))
                    : (Math.Max(1, (int)Math.Round(options.PixelSize * width / height)), options.PixelSize);
            }

            var dotsPerInch = options.ImageResolution switch
            {
                ImageResolution.DPI_72 => 72,
                ImageResolution.DPI_150 => 150,
                ImageResolution.DPI_300 => 300,
                _ => 600,
            };
            var pixelsPerFoot = 12.0 * dotsPerInch * options.Zoom / 100.0 / (view is ViewSheet ? 1 : Math.Max(view.Scale, 1));
            return (Math.Max(1, (int)Math.Round(width * pixelsPerFoot)), Math.Max(1, (int)Math.Round(height * pixelsPerFoot)));
        }

        /// <summary>An 8-bit greyscale PNG, every pixel white.</summary>
        public static void WritePng(string path, (int Width, int Height) size)
        {
            using var file = File.Create(path);
            file.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, size.Width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), size.Height);
            header[8] = 8;
            WriteChunk(file, "IHDR", header);

            using var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
            {
                var row = new byte[size.Width + 1];
                Array.Fill(row, (byte)0xFF, 1, size.Width);
                for (var y = 0; y < size.Height; y++)
                {
                    zlib.Write(row);
                }
            }

            WriteChunk(file, "IDAT", pixels.ToArray());
            WriteChunk(file, "IEND", []);
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var buffer = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
            stream.Write(buffer);
            var typed = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type, typed);
            data.CopyTo(typed, 4);
            stream.Write(typed);
            BinaryPrimitives.WriteUInt32BigEndian(buffer, Crc32(typed));
            stream.Write(buffer);
        }

        private static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }

            return ~crc;
        }
    }
}
