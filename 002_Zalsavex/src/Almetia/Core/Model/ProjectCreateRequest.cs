/*
 * Input for creating a project: a name, an optional status, units and default board, and a
 * required organization id.
 */
using Almetia.Core.Model.Units;

namespace Almetia.Core.Model;

public sealed class ProjectCreateRequest
{
    public string ProjectName { get; set; } = null!;
    public ProjectStatus? Status { get; set; }
    public UnitSettings? Units { get; set; }
    public Guid? DefaultBoardId { get; set; }
    public Guid OrganizationId { get; set; }
}
