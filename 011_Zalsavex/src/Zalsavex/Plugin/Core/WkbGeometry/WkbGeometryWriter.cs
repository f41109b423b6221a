/*
 * Serializes polygons and multipolygons into in-memory well-known binary byte arrays. Both public
 * overloads fill a MemoryStream through a BinaryWriter and reach WritePolygon, which writes a
 * header, the ring count, then each ring's point count and coordinates. The multipolygon path
 * first writes its own header and polygon count.
 */
using System.IO;

namespace Zalsavex.Plugin.Core.WkbGeometry
{
    /// <summary>
    /// Writes polygons as little-endian (NDR) well-known binary; a null geometry gives null.
    /// </summary>
    public static class WkbGeometryWriter
    {
        public static byte[]? Write(WkbPolygon? polygon)
        {
            if (polygon == null)
            {
                return null;
            }

            // The BinaryWriter block closes before ToArray, so every written byte has reached the
            // stream; MemoryStream.ToArray still works after the stream is closed.
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                WritePolygon(writer, polygon);
            }

            return stream.ToArray();
        }

        public static byte[]? Write(WkbMultiPolygon? multiPolygon)
        {
            if (multiPolygon == null)
            {
                return null;
            }

            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                WriteHeader(writer, WkbGeometryType.MultiPolygon);
                // Each member polygon then repeats its own byte-order and type header.
                writer.Write((uint)multiPolygon.Polygons.Count);
                foreach (var polygon in multiPolygon.Polygons)
                {
                    WritePolygon(writer, polygon);
                }
            }

            return stream.ToArray();
        }

        private static void WritePolygon(BinaryWriter writer, WkbPolygon polygon)
        {
            WriteHeader(writer, WkbGeometryType.Polygon);
            writer.Write((uint)polygon.Rings.Count);
            foreach (var ring in polygon.Rings)
            {
                // Each point is two 8-byte doubles, so a one-ring square of 4 points gives 5
                // header + 4 ring count + 4 point count + 64 = 77 bytes.
                writer.Write((uint)ring.Points.Count);
                foreach (var point in ring.Points)
                {
                    writer.Write(point.X);
                    writer.Write(point.Y);
                }
            }
        }

        // BinaryWriter writes little-endian on every platform, matching the NDR byte order mark.
        private static void WriteHeader(BinaryWriter writer, WkbGeometryType type)
        {
            writer.Write((byte)WkbByteOrder.Ndr);
            writer.Write((uint)type);
        }
    }
}
