/*
 * Text content placed on a plane with a width, draw order and styles, identified by ObjectId and
 * an optional parent.
 */
using Almetia.Core.Model.BriefcaseObjects;
using Almetia.Core.Model.Geometry2;

namespace Almetia.Core.Model;

public class TextObject : AlmetiaObjectBase, IKnownAlmetiaObject, IChildObject, IContainedObject, IDrawOrder
{
    public Plane Plane { get; set; }
    public string? Content { get; set; }
    public double Width { get; set; }
    public Guid? ParentObjectId { get; set; }
    public Guid? ContainerId { get => ParentObjectId; set => ParentObjectId = value; }
    public ContainedProperties? ContainedProperties { get; set; }
    public double Order { get; set; }
    public IStyleComponent[]? Styles { get; set; }
    public Guid ObjectId { get; set; }

    /// <summary>
    /// Shallow copy in which ObjectId and ParentObjectId are mapped and the Styles array is shared
    /// with the original.
    /// </summary>
    public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject? template = null)
    {
        var copy = (TextObject)MemberwiseClone();
        copy.ObjectId = mapper.MapId(ObjectId);
        copy.ParentObjectId = mapper.MapId(ParentObjectId);
        return copy;
    }
}
