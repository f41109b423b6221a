namespace Almetia.Core.Model
{ 
    /// <summary>
    /// Values start at 1, so the default zero is not a defined alignment.
    /// </summary>
    public enum TextAlignment 
    {
        Left = 1,
        Center = 2, 
        Right = 3
    }
}
