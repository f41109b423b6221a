/*
 * A settable array of representations for an object's property blobs.
 */
namespace Almetia.Core.Model
{ 
    public interface IPropertyBlobRepresentable
    { 
        IRepresentation[] PropertyBlobRepresentations { get; set; }
    }
}
