namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A rectangular opening cut into a host wall. HostU and HostV place it along and up the wall,
/// and the face normal gives the wall side it was cut from.
/// </summary>
public class DomainHostedOpening : DomainObject
{
    public Guid HostWallEntityId { get; set; }

    public Guid LevelEntityId { get; set; }

    public double WidthMeters { get; set; }

    public double HeightMeters { get; set; }

    public double SillHeightMeters { get; set; }

    public double WallThicknessMeters { get; set; }

    public double HostU { get; set; }

    public double HostV { get; set; }

    public double FaceNormalX { get; set; }

    public double FaceNormalY { get; set; }
}
