/*
 * Base for sketch shapes, holding a plane, an optional transform, user points, geometry of type T,
 * a draw order and styles.
 */
using Almetia.Core.Model.BriefcaseObjects;
using Almetia.Core.Model.Geometry2;

namespace Almetia.Core.Model;

public abstract class SketchObject<T> : AlmetiaObjectBase, IChildObject, IContainedObject, IDrawOrder where T : IGeometry2
{
    public double[]? SketchTransform { get; set; }
    public Plane Plane { get; set; }
    public List<Point2> UserPoints { get; set; } = null!;
    public T Geometry { get; set; } = default!;
    public Guid? ParentObjectId { get; set; }
    /// <summary>
    /// An alias, so setting ContainerId sets ParentObjectId, which each subclass's Copy maps.
    /// </summary>
    public Guid? ContainerId { get => ParentObjectId; set => ParentObjectId = value; }
    public ContainedProperties? ContainedProperties { get; set; }
    public double Order { get; set; }
    public IStyleComponent[] Styles { get; set; } = null!;
}
