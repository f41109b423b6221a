/*
 * A project's id, name, status, units, representations, counts and audit fields, with helpers that
 * pack a long id into a Guid and back.
 */
using Almetia.Core.Model.Units;

namespace Almetia.Core.Model;

public sealed class Project
{
    /// <summary>
    /// Builds a new instance on every access, with id -1 and an empty name.
    /// </summary>
    public static Project Default => new() { ProjectId = -1, ProjectName = "" };

    public long ProjectId { get; set; }
    public Guid ProjectGuid { get; set; }
    public Guid? OrganizationId { get; set; }
    public string ProjectName { get; set; } = null!;
    public ProjectStatus? Status { get; set; }

    public List<Representation>? Representations { get; set; }
    public UnitSettings? Units { get; set; }
    public int? NumBoards { get; set; }
    public int? NumAssets { get; set; }
    public int? NumUsers { get; set; }
    public DateTime? CreatedTimestamp { get; set; }
    public DateTime? ModifiedTimestamp { get; set; }
    public string? CreatedBy { get; set; }
    public string? ModifiedBy { get; set; }
    public UserManagement.Common.Model.User? CreatedByUser { get; set; }
    public UserManagement.Common.Model.User? ModifiedByUser { get; set; }

    /// <summary>
    /// The inverse of ToGuid: only a Guid whose first eight bytes are zero gives a value, read from
    /// the last eight bytes; any other Guid gives null. For example, ToLong(ToGuid(42)) is 42.
    /// </summary>
    public static long? ToLong(Guid valueGuid)
    {
        var valueBytes = valueGuid.ToByteArray();
        if (valueBytes.Take(8).Any(b => b != 0))
            return null;
        return BitConverter.ToInt64(valueBytes, 8);
    }

    /// <summary>
    /// Writes eight zero bytes followed by the long's bytes in BitConverter's byte order, which
    /// ToLong reads back the same way.
    /// </summary>
    public static Guid ToGuid(long valueLong)
    {
        var valueBytes = BitConverter.GetBytes(valueLong);
        var guidBytes = Enumerable.Repeat((byte)0, 8).Concat(valueBytes);
        return new Guid(guidBytes.ToArray());
    }
}
