namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// The type codes written as almetiaObjectType in the JSON model. The numbers are the same as
    /// those of Almetia.Core.Model.AlmetiaObjectType; a deleted object is sent with code Delete.
    /// </summary>
    public enum AlmetiaObjectTypes : uint
    {
        Delete = 1,
        Reference = 2,
        Comment = 5,
        Board = 6,
        Frame = 7,
        View = 12,
        Viewport = 16,
        ViewAnnotationSymbol = 18,
        EcsObject = 500,
        SketchLine = 2002,
        SketchFreehand = 2003,
        SketchRectangle = 2004,
        TextObject = 2005,
        SketchPolyline = 2006,
    }
}
