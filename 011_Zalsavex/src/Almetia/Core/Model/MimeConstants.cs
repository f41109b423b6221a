/*
 * Collects MIME type strings: one main value per format, then extra spellings for JPEG, SVG, PDF
 * and DWG that appear as other values for the same formats. Each is a distinct string, so code
 * that matches an incoming type by equality must test every spelling of a format to recognise it.
 * Because these are consts, their values are compiled into the assemblies that use them.
 */
using System.Buffers;

using Almetia.UserManagement.Common.Model;

namespace Almetia.Core.Model
{
    public static class MimeConstants
    {
        public const string MimeJpg = "image/jpeg";
        public const string MimePng = "image/png";
        public const string MimeSvg = "image/svg+xml";
        public const string MimePdf = "application/pdf";
        public const string MimeDwg = "application/dwg";
        /// <summary>
        /// The value uses a binary prefix, so an equality check against application/octet-stream
        /// does not match it.
        /// </summary>
        public const string MimeOctetStream = "binary/octet-stream";
        /// <summary>
        /// This is a custom type for mesh data held as JSON, not a registered MIME type.
        /// </summary>
        public const string MimeZalsavexMeshJson = "application/zalsavex-mesh-json";
        public const string MimeGltfBinary = "model/gltf-binary";
        public const string MimeObj = "model/obj";
        public const string MimeMp4 = "video/mp4";

        /// <summary>
        /// These three JPEG spellings differ from MimeJpg in subtype or top-level type, such as
        /// image/jpg against image/jpeg.
        /// </summary>
        public const string MimeJpgAlt1 = "image/jpg";
        public const string MimeJpgAlt2 = "application/x-jpg";
        public const string MimeJpgAlt3 = "application/jpg";

        public const string MimeSvgAlt1 = "image/svg";

        /// <summary>
        /// Five PDF spellings follow, mixing application and text top-level types.
        /// </summary>
        public const string MimePdfAlt1 = "application/x-pdf";
        public const string MimePdfAlt2 = "text/pdf";
        public const string MimePdfAlt3 = "application/acrobat";
        public const string MimePdfAlt4 = "application/vnd.pdf";
        public const string MimePdfAlt5 = "text/x-pdf";

        /// <summary>
        /// Eight DWG spellings follow, spread across the application, image and drawing top-level
        /// types.
        /// </summary>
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
