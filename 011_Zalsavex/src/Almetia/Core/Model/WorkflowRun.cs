using System;
using System.Collections.Generic;

namespace Almetia.Core.Model
{
    /// <summary>
    /// One run of a server workflow for a project object or changeset, with the status events it
    /// went through.
    /// </summary>
    public class WorkflowRun
    {
        public Guid WorkflowRunId { get; set; }
        public WorkflowType WorkflowType { get; set; }
        public Guid? ProjectUuid { get; set; }
        public Guid? ObjectId { get; set; }
        public Guid? ChangesetId { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }
        public DateTime ModifiedAt { get; set; }
        public string ModifiedBy { get; set; }
        public IEnumerable<WorkflowRunStatusEvent> WorkflowRunStatusEvents { get; set; }
    }
}
