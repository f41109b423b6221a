using System;
using System.Text.Json;

namespace Almetia.Core.Model
{
    /// <summary>
    /// Interface that describes some of the fields common to a generated asset
    /// </summary>
    public interface IGeneratedAsset : IPropertyBlobRepresentable, IKnownAlmetiaObject
    {
        int GeneratingService { get; set; }   
        /// <summary>
        /// JsonDocument holds pooled memory and is IDisposable. Callers have to decide who disposes
        /// these values.
        /// </summary>
        JsonDocument GeneratingInputProperties { get; set; }
        JsonDocument GeneratedOutputProperties { get; set; }
        Tuple<Guid, int>[] ReferencedObjects { get; set; }
        Guid? GeneratingChangesetId { get; set; }   
    }
}
