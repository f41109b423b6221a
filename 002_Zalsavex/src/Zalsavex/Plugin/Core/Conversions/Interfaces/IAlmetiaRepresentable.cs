using Almetia.Core.Model;
using System;
using System.Buffers;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Conversions.Interfaces
{
    /// <summary>
    /// An object that can be split into several representations, each with its own MIME type and
    /// byte payload.
    /// </summary>
    public interface IAlmetiaRepresentable
    {
        /// <summary>
        /// Describes the amount of representations that the object contains
        /// </summary>
        int RepresentationsQuantity { get; }

        /// <summary>
        /// Returns the object mime type included on each representation.
        /// </summary>
        IEnumerable<MimeType> MimeTypes { get; }

        /// <summary>
        /// Generates the representations that are possible to apply to the object.
        /// </summary>
        /// <param name="representationIds"> The representations ids that will be included on the representation's data.</param>
        /// <returns> A list of representations already applied with the  </returns>
        IEnumerable<KeyValuePair<Representation, ReadOnlySequence<byte>>> ApplyRepresentationIds(IEnumerable<Guid> representationIds);
    }
}
