namespace Almetia.Core.Model
{
    /// <summary>
    /// The state a workflow run reported in a status event, sent over JSON as its number; None
    /// when not specified.
    /// </summary>
    public enum WorkflowRunStatus
    {
        None = 0,
    }
}
