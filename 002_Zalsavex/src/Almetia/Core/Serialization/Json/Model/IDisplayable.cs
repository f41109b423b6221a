/*
 * The JSON-side counterpart of IDisplayable, with a concrete Representation thumbnail instead of
 * an IRepresentation.
 */
namespace Almetia.Core.Serialization.Json.Model
{ 
    public interface IDisplayable
    {
        Representation Thumbnail { get; set; }
    }
}
