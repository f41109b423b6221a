namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A captured view camera. TransformationMatrix is row-major with the right, up and forward axes in
/// the first three rows and the position in the last.
/// </summary>
public class DomainCamera
{
    public string? ProjectionType { get; set; }

    public double[]? TransformationMatrix { get; set; }

    public double? Fov { get; set; }

    public double? Zoom { get; set; }

    public double? Aspect { get; set; }

    public double? Near { get; set; }

    public double? Far { get; set; }

    public double? Left { get; set; }

    public double? Right { get; set; }

    public double? Bottom { get; set; }

    public double? Top { get; set; }
}
