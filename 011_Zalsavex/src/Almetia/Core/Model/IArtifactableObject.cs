/*
 * Joins the known-object, mapped-representation and displayable contracts and adds a settable
 * bounding-box artifact.
 */
namespace Almetia.Core.Model
{
    public interface IArtifactableObject : IKnownAlmetiaObject, IReferable, IAlmetiaObject, IMappedRepresentableObject, IDisplayable
    {
        Artifact BoundingBox { get; set; }
    }
}
