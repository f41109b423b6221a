namespace Almetia.Core.Model
{
    /// <summary>
    /// Life-cycle state of a stored object; sent over JSON as its number.
    /// </summary>
    public enum ObjectState
    {
        None = 0,
        Active = 1,
        Deleted = 2,
    }
}
