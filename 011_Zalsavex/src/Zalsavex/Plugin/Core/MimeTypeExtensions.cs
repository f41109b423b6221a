/*
 * Converts between the domain MIME enum and the wire model's MIME strings in both directions.
 * Outgoing, each known value maps to one canonical constant. Incoming, the string is trimmed and
 * lower-cased before matching, so several alternative spellings fold into one enum value. Anything
 * unmatched, including null, becomes Unknown.
 */
using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Maps <see cref="DomainMimeType"/> to and from the MIME strings of the wire model
/// (<see cref="MimeConstants"/>).
/// </summary>
public static class MimeTypeExtensions
{
    /// <summary>
    /// Gltf is sent as the binary glTF string. Unknown, and any value not listed, falls to
    /// MimeUnknown, so this switch never throws.
    /// </summary>
    public static string ToMimeString(this DomainMimeType mimeType) => mimeType switch
    {
        DomainMimeType.Jpg => MimeConstants.MimeJpg,
        DomainMimeType.Png => MimeConstants.MimePng,
        DomainMimeType.Svg => MimeConstants.MimeSvg,
        DomainMimeType.Pdf => MimeConstants.MimePdf,
        DomainMimeType.Dwg => MimeConstants.MimeDwg,
        DomainMimeType.Gltf => MimeConstants.MimeGltfBinary,
        DomainMimeType.Obj => MimeConstants.MimeObj,
        DomainMimeType.ZalsavexMeshJson => MimeConstants.MimeZalsavexMeshJson,
        _ => MimeConstants.MimeUnknown
    };

    /// <summary>
    /// An empty string for no or an unknown MIME type.
    /// </summary>
    public static string ToMimeStringOrEmpty(this DomainMimeType mimeType) => mimeType.ToMimeString();

    /// <summary>
    /// A null type gets the same MimeUnknown result as an unknown value, so callers holding an
    /// optional type need no separate null check.
    /// </summary>
    public static string ToMimeStringOrEmpty(this DomainMimeType? mimeType) =>
        mimeType?.ToMimeString() ?? MimeConstants.MimeUnknown;

    /// <summary>
    /// Accepts the alternative spellings in use; anything else is Unknown.
    /// </summary>
    public static DomainMimeType ToDomainMimeType(this string? mimeType) => mimeType?.Trim().ToLowerInvariant() switch
    {
        MimeConstants.MimeJpg or MimeConstants.MimeJpgAlt1 or MimeConstants.MimeJpgAlt2 or MimeConstants.MimeJpgAlt3 => DomainMimeType.Jpg,
        MimeConstants.MimePng => DomainMimeType.Png,
        MimeConstants.MimeSvg or MimeConstants.MimeSvgAlt1 => DomainMimeType.Svg,
        MimeConstants.MimePdf or MimeConstants.MimePdfAlt1 or MimeConstants.MimePdfAlt2 or MimeConstants.MimePdfAlt3
            or MimeConstants.MimePdfAlt4 or MimeConstants.MimePdfAlt5 => DomainMimeType.Pdf,
        MimeConstants.MimeDwg or MimeConstants.MimeDwgAlt1 or MimeConstants.MimeDwgAlt2 or MimeConstants.MimeDwgAlt3
            or MimeConstants.MimeDwgAlt4 or MimeConstants.MimeDwgAlt5 or MimeConstants.MimeDwgAlt6 or MimeConstants.MimeDwgAlt7
            or MimeConstants.MimeDwgAlt8 => DomainMimeType.Dwg,
        MimeConstants.MimeGltfBinary => DomainMimeType.Gltf,
        MimeConstants.MimeObj => DomainMimeType.Obj,
        MimeConstants.MimeZalsavexMeshJson => DomainMimeType.ZalsavexMeshJson,
        _ => DomainMimeType.Unknown
    };
}
