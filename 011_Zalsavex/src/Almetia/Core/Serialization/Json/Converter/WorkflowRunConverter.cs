/*
 * Maps workflow runs and their status events between the core model and the JSON model in both
 * directions, copying each field one to one. Enums cross the boundary as plain integers: the
 * core-to-JSON path casts them to int and the JSON-to-core path casts them back, and such a cast
 * accepts any integer, including ones the enum does not define. The public run converters pass the
 * nested event conversion to the private overloads through a Select call.
 */
using CoreWorkflowRun = Almetia.Core.Model.WorkflowRun;
using CoreWorkflowRunStatusEvent = Almetia.Core.Model.WorkflowRunStatusEvent;
using JsonWorkflowRun = Almetia.Core.Serialization.Json.Model.WorkflowRun;
using JsonWorkflowRunStatusEvent = Almetia.Core.Serialization.Json.Model.WorkflowRunStatusEvent;

namespace Almetia.Core.Serialization.Json.Converter;

public static class WorkflowRunConverter
{
    /// <summary>
    /// Events are converted through a deferred LINQ Select, so the conversion runs again each time
    /// the result is enumerated, and a null event collection makes Select throw
    /// ArgumentNullException.
    /// </summary>
    public static CoreWorkflowRun Convert(JsonWorkflowRun workflowRun) => new()
    {
        WorkflowRunId = workflowRun.WorkflowRunId,
        WorkflowType = (Almetia.Core.Model.WorkflowType)workflowRun.WorkflowType,
        ProjectUuid = workflowRun.ProjectUuid,
        ObjectId = workflowRun.ObjectId,
        ChangesetId = workflowRun.ChangesetId,
        CreatedAt = workflowRun.CreatedAt,
        CreatedBy = workflowRun.CreatedBy,
        ModifiedAt = workflowRun.ModifiedAt,
        ModifiedBy = workflowRun.ModifiedBy,
        WorkflowRunStatusEvents = workflowRun.WorkflowRunStatusEvents.Select(Convert)
    };

    private static CoreWorkflowRunStatusEvent Convert(JsonWorkflowRunStatusEvent workflowRunStatusEvent) => new()
    {
        WorkflowRunId = workflowRunStatusEvent.WorkflowRunId,
        WorkflowRunStatus = (Almetia.Core.Model.WorkflowRunStatus)workflowRunStatusEvent.WorkflowRunStatus,
        ErrorMessage = workflowRunStatusEvent.ErrorMessage,
        EventPayload = workflowRunStatusEvent.EventPayload,
        CreatedAt = workflowRunStatusEvent.CreatedAt,
        CreatedBy = workflowRunStatusEvent.CreatedBy
    };

    /// <summary>
    /// Overload resolution uses the element type to pick the core-to-JSON event converter for the
    /// Select below.
    /// </summary>
    public static JsonWorkflowRun Convert(CoreWorkflowRun workflowRun) => new()
    {
        WorkflowRunId = workflowRun.WorkflowRunId,
        WorkflowType = (int)workflowRun.WorkflowType,
        ProjectUuid = workflowRun.ProjectUuid,
        ObjectId = workflowRun.ObjectId,
        ChangesetId = workflowRun.ChangesetId,
        CreatedAt = workflowRun.CreatedAt,
        CreatedBy = workflowRun.CreatedBy,
        ModifiedAt = workflowRun.ModifiedAt,
        ModifiedBy = workflowRun.ModifiedBy,
        WorkflowRunStatusEvents = workflowRun.WorkflowRunStatusEvents.Select(Convert)
    };

    private static JsonWorkflowRunStatusEvent Convert(CoreWorkflowRunStatusEvent workflowRunStatusEvent) => new()
    {
        WorkflowRunId = workflowRunStatusEvent.WorkflowRunId,
        WorkflowRunStatus = (int)workflowRunStatusEvent.WorkflowRunStatus,
        ErrorMessage = workflowRunStatusEvent.ErrorMessage,
        EventPayload = workflowRunStatusEvent.EventPayload,
        CreatedAt = workflowRunStatusEvent.CreatedAt,
        CreatedBy = workflowRunStatusEvent.CreatedBy
    };
}
