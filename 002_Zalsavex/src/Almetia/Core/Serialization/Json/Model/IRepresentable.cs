using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// Interface that describes an almetia object containing representation objects
    /// </summary>
    public interface IRepresentable
    {
        /// <summary>
        /// A List here, whereas the model side uses IRepresentation arrays.
        /// </summary>
        List<Representation> Representations { get; set; }
    }
}
