namespace Zalsavex.Plugin.VisualProgramming.Enums
{
    /// <summary>
    /// Alignment of a text style run; the values are the workspace model's, which the text style wrapper casts from.
    /// </summary>
    public enum TextAlignment
    {
        Left = 1,
        Center = 2,
        Right = 3
    }
}
