/*
 * Byte-order and geometry-type codes of the Well-Known Binary format; Xdr is big-endian and Ndr is
 * little-endian.
 */
namespace Zalsavex.Plugin.Core.WkbGeometry;

public enum WkbByteOrder : byte
{
  Xdr = 0,
  Ndr = 1,
}

public enum WkbGeometryType : uint
{
  Polygon = 3,
  MultiPolygon = 6,
}
