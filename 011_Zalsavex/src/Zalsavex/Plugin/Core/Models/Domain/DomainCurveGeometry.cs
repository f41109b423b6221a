namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// One analytic curve segment (line, arc, ellipse or NURBS) in 3D.
/// </summary>
public abstract class DomainCurveGeometry
{
}
