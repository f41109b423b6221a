using System;
using System.Collections.Generic;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Model.Math;
using Almetia.Core.Serialization;

namespace Almetia.Core.Model.Assets
{
    /// <summary>
    /// Asset instance identified by a source-system id. It does not derive from AContainer, so it
    /// has no contained objects or copy logic.
    /// </summary>
    public class ExternalAssetInstance : AAlmetiaObjectBase,
        IAssetInstance,
        IContainedObject,
        IDrawOrder,
        IExternalObject
    {
        /// <summary>
        /// Gets or sets the IAsset.
        /// </summary>
        /// <value>The asset.</value>
        public IAlmetiaObject Asset { get; set; }

        /// <summary>
        /// The client of this asset instance can populate this value.
        /// E.g. Revit Location Point asset uses a "LabelName" property after this field.  Viewer can locally overwrite it but it is replicated!
        /// </summary>
        public string Name { get; set; }

        /// <inheritdoc cref="IAssetInstance.Transform"/>
        public Transform Transform { get; set; }

        /// <inheritdoc cref="IContainedObject.ContainerId"/>
        public Guid? ContainerId { get; set; }

        /// <inheritdoc cref="IContainedObject.ContainedProperties"/>
        public ContainedProperties ContainedProperties { get; set; }

        /// <inheritdoc />
        public double? Height { get; set; }

        /// <inheritdoc />
        public double? Width { get; set; }

        /// <inheritdoc />
        public Plane Plane { get; set; }

        /// <inheritdoc />
        public double Order { get; set; }

        public IStyleComponent[] Styles { get; set; }

        /// <inheritdoc cref="IExternalObject.ExternalId"/>
        public string ExternalId { get; set; }

        /// <inheritdoc cref="IExternalObject.ExternalIdType"/>
        public ExternalIdType ExternalIdType { get; set; }

        /// <summary>
        /// ExternalAssetInstance Constructor
        /// </summary>
        /// <param name="sourceId">An id for this source provided in a source system specific format.</param>
        /// <param name="sourceSystem">A discriminator of the source system.</param>
        /// <param name="sourceTags">Optional source tags.</param>
        /// <exception cref="ArgumentException">If <paramref name="sourceId"/> is null.</exception>
        public ExternalAssetInstance(string sourceId, ExternalIdType sourceSystem, IEnumerable<SourceTagsType> sourceTags = null)
        {
            // Whitespace-only ids are rejected as well as null and empty, so every instance has a
            // usable external id.
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                throw new ArgumentException($"SourceId cannot be null or empty", nameof(sourceId));
            }
            ExternalId = sourceId;
            ExternalIdType = sourceSystem;
            SourceProperties = new SourceProperties(sourceId, sourceSystem, sourceTags);
        }
    }
}
