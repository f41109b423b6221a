/*
 * Property keys built by appending each member name to RhinoSchema, so Layer becomes
 * "aod:rhino/object/attribute/Layer".
 */
namespace Zalsavex.Plugin.Rhino.Conversions;

public static class ZalsavexRhinoProperties
{
    public const string RhinoSchema = "aod:rhino/object/attribute/";
    public const string Layer = RhinoSchema + nameof(Layer);
    public const string Block = RhinoSchema + nameof(Block);
    public const string Type = RhinoSchema + nameof(Type);
}
