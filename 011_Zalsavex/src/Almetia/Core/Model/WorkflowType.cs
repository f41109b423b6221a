namespace Almetia.Core.Model
{
    /// <summary>
    /// The kind of server workflow a run belongs to, sent over JSON as its number; None when not
    /// specified.
    /// </summary>
    public enum WorkflowType
    {
        None = 0,
    }
}
