using System;
using System.Collections.Generic;

namespace Almetia.Core.Model.Geometry
{
    /// <summary>
    /// Polyline that keeps the id it had in its source system instead of a Almetia ObjectId.
    /// </summary>
    public sealed class ExternalPolyLine : PolyLine,
        IExternalObject
    {
        /// <summary>
        /// ExternalPolyLine Constructor
        /// </summary>
        /// <param name="sourceId">An id for this source provided in a source system specific format.</param>
        /// <param name="sourceSystem">A discriminator of the source system.</param>
        /// <param name="sourceTags">Optional source tags.</param>
        /// <exception cref="ArgumentException">If <paramref name="sourceId"/> is null.</exception>
        public ExternalPolyLine(string sourceId, ExternalIdType sourceSystem, IEnumerable<SourceTagsType> sourceTags = null)
        {
            // Whitespace-only ids are rejected as well as null and empty, so ExternalId and
            // SourceProperties always hold a non-blank id.
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                throw new ArgumentException($"SourceId cannot be null or empty", nameof(sourceId));
            }
            // The same id and source system are stored twice, on the object and in
            // SourceProperties, and both must be kept in step if either changes.
            ExternalId = sourceId;
            ExternalIdType = sourceSystem;
            SourceProperties = new SourceProperties(sourceId, sourceSystem, sourceTags);
        }

        /// <inheritdoc cref="IExternalObject.ExternalId"/>
        public string ExternalId { get; set; }

        /// <inheritdoc cref="IExternalObject.ExternalIdType"/>
        public ExternalIdType ExternalIdType { get; set; }

        /// <inheritdoc cref="IKnownAlmetiaObject.AlmetiaObjectEquals"/>
        public override bool Equals(object obj) => this.AlmetiaObjectEquals(obj);

        /// <inheritdoc cref="IKnownAlmetiaObject.GetAlmetiaObjectHashCode"/>
        public override int GetHashCode() => this.AlmetiaObjectGetHashCode();
    }
}
