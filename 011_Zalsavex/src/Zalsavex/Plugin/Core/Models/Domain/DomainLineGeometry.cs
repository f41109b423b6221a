/*
 * A straight curve segment that runs from Start to End.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public class DomainLineGeometry : DomainCurveGeometry
{
    public DomainPoint3D Start { get; set; }

    public DomainPoint3D End { get; set; }
}
