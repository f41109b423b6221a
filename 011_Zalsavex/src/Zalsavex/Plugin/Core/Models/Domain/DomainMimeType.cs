/*
 * File formats with explicit numeric values; Unknown is zero, the default.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public enum DomainMimeType
{
    Unknown = 0,

    Jpg = 1,

    Png = 2,

    Svg = 3,

    Pdf = 4,

    Dwg = 5,

    Gltf = 6,

    Obj = 7,

    ZalsavexMeshJson = 8,
}
