using System;
using System.Collections.Generic;

namespace Almetia.Core.Model.Geometry
{
    /// <summary>
    /// Mesh that keeps the id it had in its source system instead of a Almetia ObjectId.
    /// </summary>
    public sealed class ExternalMesh : Mesh,
        IExternalObject
    {
        /// <exception cref="ArgumentException">If <paramref name="sourceId"/> is blank.</exception>
        public ExternalMesh(string sourceId, ExternalIdType sourceSystem, IEnumerable<SourceTagsType> sourceTags = null)
        {
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                throw new ArgumentException($"SourceId cannot be null or empty", nameof(sourceId));
            }
            ExternalId = sourceId;
            ExternalIdType = sourceSystem;
            SourceProperties = new SourceProperties(sourceId, sourceSystem, sourceTags);
        }

        /// <inheritdoc cref="IExternalObject.ExternalId"/>
        public string ExternalId { get; set; }

        /// <inheritdoc cref="IExternalObject.ExternalIdType"/>
        public ExternalIdType ExternalIdType { get; set; }

        public override bool Equals(object obj) => this.AlmetiaObjectEquals(obj);

        public override int GetHashCode() => this.AlmetiaObjectGetHashCode();
    }
}
