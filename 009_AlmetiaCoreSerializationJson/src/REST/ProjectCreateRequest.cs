using Almetia.Core.Serialization.Json.Model.Units;
using System.ComponentModel.DataAnnotations;

namespace Almetia.Core.Serialization.Json.REST;

/// <summary>
/// OrganizationId and DefaultBoardId are nullable so Required can reject a missing value instead of
/// binding Guid.Empty.
/// </summary>
public sealed class ProjectCreateRequest
{
    /// <summary>
    /// Name of the project to create.
    /// </summary>
    [Required]
    public string ProjectName { get; set; } = null!;

    /// <summary>
    /// The unit settings for the project.
    /// </summary>
    [Required]
    public UnitSettings Units { get; set; } = null!;

    /// <summary>
    /// The organization to create the project in.
    /// </summary>
    [Required]
    public Guid? OrganizationId { get; set; }

    /// <summary>
    /// The default board, created with the project.
    /// </summary>
    [Required]
    public Guid? DefaultBoardId { get; set; }
}
