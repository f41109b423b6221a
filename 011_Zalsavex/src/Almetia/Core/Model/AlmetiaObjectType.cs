/*
 * Assigns each kind of model object a fixed uint code, grouped by range: small numbers for generic
 * and known objects, 500 for ECS, 1001–1005 for geometry, 2002–2006 for sketch types.
 */
namespace Almetia.Core.Model
{
    public enum AlmetiaObjectType : uint
    {
        // Generic object types
        DeletedObject = 1,
        Reference = 2,
        Edge = 3,
        /// <summary>
        /// Codes 4 and 2001 have no member, so casting them yields an unnamed value.
        /// </summary>
        Comment = 5,

        // Known AlmetiaObjectTypes
        Board = 6,
        Frame = 7,
        Sketch = 8,
        StaticAsset = 9,
        AssetInstance = 10,
        ThreeDModelDynamicAsset = 11,
        View = 12,
        GeneratedStaticAsset = 13,
        SheetSet = 14,
        Sheet = 15,
        Viewport = 16,
        ViewAsset = 17,
        ViewAnnotationSymbol = 18,

        // ECS
        EcsObject = 500,

        // Geometry
        Point = 1001,
        Line = 1002,
        PolyLine = 1003,
        Mesh = 1004,
        Transform = 1005,

        // Sketch types
        SketchLine = 2002,
        SketchFreehand = 2003,
        SketchRectangle = 2004,
        TextObject = 2005,
        SketchPolyline = 2006,
    }
}
