/*
 * Builds Rhino attribute keys by prefixing Layer, Block and Type with one shared schema string.
 */
namespace Zalsavex.Plugin.Rhino.Conversions
{
    public static class ZalsavexRhinoProperties
    {
        // Saved inside Rhino properties
        public const string RhinoSchema = "aod:rhino/object/attribute/";
        public const string Layer = RhinoSchema + "Layer";
        public const string Block = RhinoSchema + "Block";
        public const string Type = RhinoSchema + "Type";
    }
}
