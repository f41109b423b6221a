/*
 * Adds an array of mapped representations to a known, referable object.
 */
namespace Almetia.Core.Model
{
    public interface IMappedRepresentableObject : IKnownAlmetiaObject, IReferable, IAlmetiaObject
    {
        IRepresentation[] MappedRepresentations { get; set; }
    }
}
