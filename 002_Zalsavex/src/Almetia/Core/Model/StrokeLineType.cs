namespace Almetia.Core.Model
{ 
    /// <summary>
    /// Values start at 1, so the default zero is not a defined stroke type.
    /// </summary>
    public enum StrokeLineType 
    {
        Solid = 1,
        Dashed = 2,
        Dotted = 3
    }
}
