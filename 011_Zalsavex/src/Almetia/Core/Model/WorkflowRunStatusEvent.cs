using System;
using System.Text.Json;

namespace Almetia.Core.Model
{
    /// <summary>
    /// A status change of a workflow run, with the error or payload that came with it.
    /// </summary>
    public class WorkflowRunStatusEvent
    {
        public Guid WorkflowRunId { get; set; }
        public WorkflowRunStatus WorkflowRunStatus { get; set; }
        public string ErrorMessage { get; set; }
        public JsonDocument EventPayload { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }
    }
}
