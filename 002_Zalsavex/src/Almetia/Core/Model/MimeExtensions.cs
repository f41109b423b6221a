/*
 * Converts between the MimeType enum and MIME strings, giving an empty string for anything
 * unmapped.
 */
namespace Almetia.Core.Model;

public static class MimeExtensions
{
    /// <summary>
    /// Null gives an empty string; any other value is cast to MimeType, so an undefined number also
    /// falls to the empty default.
    /// </summary>
    public static string ToMimeString(this ushort? mimetype)
    {
        if(!mimetype.HasValue)
            return "";

        return ToMimeString((MimeType)(ushort)mimetype);
    }
    
    public static string ToMimeString(this MimeType mimetype)
    {
        return mimetype switch
        {
            MimeType.Jpg => "image/jpg",
            MimeType.Png => "image/png",
            MimeType.Svg => "image/svg",
            MimeType.Pdf => "application/pdf",
            MimeType.Dwg => "application/dwg",
            MimeType.OctetStream => "binary/octet-stream",
            MimeType.AlmetiaObjectJson => "application/almetia-object-json",
            MimeType.Gltf => "model/gltf-binary",
            MimeType.Obj => "model/obj",
            _ => "",
        };
    }
    
    /// <summary>
    /// Matching is exact and case-sensitive, so "Image/PNG" gives Unknown. Several aliases map to
    /// one value, which converts back to a single spelling, so "image/jpeg" comes back as
    /// "image/jpg".
    /// </summary>
    public static MimeType ToMimeType(this string mimetype)
    => mimetype switch
    {
        "image/jpg" or "image/jpeg" or "application/x-jpg" or "application/jpg" => MimeType.Jpg,
        "image/png" => MimeType.Png,
        "image/svg" or "image/svg+xml" => MimeType.Svg,
        "application/pdf" or "application/x-pdf" or "text/pdf" or "application/acrobat" or "application/vnd.pdf" or "text/x-pdf" => MimeType.Pdf,
        "application/dwg" or "application/x-dwg" or "application/acad" or "application/autocad_dwg" or "application/x-autocad" or "image/vnd.dwg" or "application/x-acad" or "drawing/dwg" or "image/x-dwg" => MimeType.Dwg,
        "binary/octet-stream" => MimeType.OctetStream,
        "application/almetia-object-json" => MimeType.AlmetiaObjectJson,
        "model/gltf-binary" => MimeType.Gltf,
        "model/obj" => MimeType.Obj,
        _ => MimeType.Unknown,
    };
}
