/*
 * Adds an array of property-blob representations to any model object.
 */
namespace Almetia.Core.Model
{
    public interface IPropertyBlobRepresentableObject : IAlmetiaObject
    {
        IRepresentation[] PropertyBlobRepresentations { get; set; }
    }
}
