namespace Almetia.Core.Model
{
    /// <summary>
    /// Life-cycle state of a project, sent over JSON as its number; None when not set.
    /// </summary>
    public enum ProjectStatus
    {
        None = 0,
        Active = 1,
    }
}
