/*
 * Records one workflow run: its id and type, optional project, object and changeset ids, who
 * created and last modified it and when, and an optional sequence of status events.
 */
using System;
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.Model;

public class WorkflowRun
{
    public Guid WorkflowRunId { get; set; }
    public int WorkflowType { get; set; }
    public Guid? ProjectUuid { get; set; }
    public Guid? ObjectId { get; set; }
    public Guid? ChangesetId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; }
    public DateTime ModifiedAt { get; set; }
    public string ModifiedBy { get; set; }
    /// <summary>
    /// Nullable, so a run with no events recorded may hold null rather than an empty sequence.
    /// </summary>
    public IEnumerable<WorkflowRunStatusEvent>? WorkflowRunStatusEvents { get; set; }
}
