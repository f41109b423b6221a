namespace Almetia.Core.Model
{
  /// <summary>
  /// Values count up from None = 0. Inserting a member shifts every later value.
  /// </summary>
  public enum DisplayMode
  {
    /// <summary>
    /// None indicates that the scene is not using a specific display mode and defers to Rendered display ( the current default case)
    /// </summary>
    None = 0,
    Rendered,
    Greyscale,
    Wireframe,
    Ghosted,
    Shaded,
  }
}
