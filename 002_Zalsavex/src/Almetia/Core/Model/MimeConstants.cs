/*
 * MIME type strings for the supported formats. The first nine constants follow the MimeType enum
 * members Jpg through Obj in name and order. The Alt constants list other spellings of JPEG, SVG,
 * PDF and DWG.
 */
namespace Almetia.Core.Model
{
    /// <summary>
    /// String constants for supported serialization/deserialization converters. these strings correspond
    /// to the expected Content-Type HTTP header and what we expect to be passed to the API
    /// </summary>
    public static class MimeConstants
    {
        /// <summary>
        /// Because these are const, each value is copied into callers at compile time, so changing
        /// one means rebuilding every assembly that uses it.
        /// </summary>
        public const string MimeJpg = "image/jpg";
        public const string MimePng = "image/png";
        public const string MimeSvg = "image/svg";
        public const string MimePdf = "application/pdf";
        public const string MimeDwg = "application/dwg";
        public const string MimeOctetStream = "binary/octet-stream";
        public const string MimeAlmetiaObjectJson = "application/almetia-object-json";
        /// <summary>
        /// This constant is named MimeGltfBinary, while the enum member in the same position is
        /// named Gltf.
        /// </summary>
        public const string MimeGltfBinary = "model/gltf-binary";
        public const string MimeObj = "model/obj";
        /// <summary>
        /// There are three extra JPEG spellings here, then one for SVG, five for PDF and eight for
        /// DWG, each named after its primary constant with an AltN suffix.
        /// </summary>
        public const string MimeJpgAlt1 = "image/jpeg";
        public const string MimeJpgAlt2 = "application/x-jpg";
        public const string MimeJpgAlt3 = "application/jpg";
        public const string MimeSvgAlt1 = "image/svg+xml";
        public const string MimePdfAlt1 = "application/x-pdf";
        public const string MimePdfAlt2 = "text/pdf";
        public const string MimePdfAlt3 = "application/acrobat";
        public const string MimePdfAlt4 = "application/vnd.pdf";
        public const string MimePdfAlt5 = "text/x-pdf";
        public const string MimeDwgAlt1 = "application/x-dwg";
        public const string MimeDwgAlt2 = "application/acad";
        public const string MimeDwgAlt3 = "application/autocad_dwg";
        public const string MimeDwgAlt4 = "application/x-autocad";
        public const string MimeDwgAlt5 = "image/vnd.dwg";
        public const string MimeDwgAlt6 = "application/x-acad";
        public const string MimeDwgAlt7 = "drawing/dwg";
        public const string MimeDwgAlt8 = "image/x-dwg";
        public const string MimeUnknown = "";
    }
}
