namespace Almetia.Core.Model
{
    /// <summary>
    /// Visibility of a scene part. On and Visible name the same value, so an option read from JSON
    /// as On is written back as visible; a null option means no override at that level.
    /// </summary>
    public enum VisibilityOption
    {
        Off = 1,
        On = 2,
        Visible = On,
    }
}
