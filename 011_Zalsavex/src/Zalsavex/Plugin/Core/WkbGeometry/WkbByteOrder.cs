/*
 * Enumerates the one-byte order marker of well-known binary geometry: Xdr is zero and Ndr is one.
 */
namespace Zalsavex.Plugin.Core.WkbGeometry
{
    public enum WkbByteOrder : byte
    {
        /// <summary>Big-endian.</summary>
        Xdr = 0,

        /// <summary>Little-endian.</summary>
        Ndr = 1,
    }
}
