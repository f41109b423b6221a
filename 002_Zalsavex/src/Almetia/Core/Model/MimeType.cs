namespace Almetia.Core.Model
{
    /// <summary>
    /// ID enum used for serialization and deserialization converters
    /// </summary>
    public enum MimeType : ushort
    {
        /// <summary>
        /// enum corresponding to no value (an error) for mime type. 
        /// some situations we cannot parse the mime type and we do not
        /// want to use null
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// corresponding to mime constant MimeJpg
        /// </summary>
        Jpg = 1,

        /// <summary>
        /// corresponding to mime constant MimePng
        /// </summary>
        Png = 2,

        /// <summary>
        /// corresponding to mime constant MimeSvg
        /// </summary>
        Svg = 3,

        /// <summary>
        /// corresponding to mime constant MimePdf
        /// </summary>
        Pdf = 4,

        /// <summary>
        /// corresponding to mime constant MimeDwg
        /// </summary>
        Dwg = 5,

        /// <summary>
        /// corresponding to mime constant MimeOctetStream
        /// </summary>
        OctetStream = 6,
 
        /// <summary>
        /// corresponding to mime constant MimeAlmetiaObjectJson
        /// </summary>
        AlmetiaObjectJson = 7,

        /// <summary>
        /// corresponding to mime constant Gltf
        /// </summary>
        Gltf = 8,

        /// <summary>
        /// corresponding to mime constant Obj
        /// </summary>
        Obj = 9
    }
}
