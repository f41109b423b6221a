namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A NURBS curve: the knot count is the control point count plus the order; empty Weights means
/// every weight is 1.
/// </summary>
public class DomainNurbsGeometry : DomainCurveGeometry
{
    public uint Order { get; set; }

    public List<DomainPoint3D> ControlPoints { get; set; } = new();

    public List<double> Knots { get; set; } = new();

    public List<double> Weights { get; set; } = new();

    public double StartParameter { get; set; }

    public double EndParameter { get; set; }
}
