/*
 * Status event for one workflow run: a run id, an integer status, an error message, a free-form
 * JSON payload and creation audit fields.
 */
using System;
using System.Text.Json;

namespace Almetia.Core.Serialization.Json.Model
{
    public class WorkflowRunStatusEvent
    {
        public Guid WorkflowRunId { get; set; }
        public int WorkflowRunStatus { get; set; }
        public string ErrorMessage { get; set; }
        public JsonDocument EventPayload { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }
    }
}
