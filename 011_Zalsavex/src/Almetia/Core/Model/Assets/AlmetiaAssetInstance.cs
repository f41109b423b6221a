/*
 * An asset instance is a container that also points at one asset and carries placement data:
 * transform, plane, size, draw order and styles. It extends each inherited graph operation to
 * cover the Asset. Edges appends it, AddEdges sets it from an Instantiates edge, and Flatten and
 * Unflatten pass it through the same per-object helpers used for the contents. Copy clones the
 * instance and remaps only its own id and its container id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Model.Math;
using Almetia.Core.Serialization;

namespace Almetia.Core.Model.Assets
{
    public class AlmetiaAssetInstance : AContainer,
        IAssetInstance,
        IContainedObject,
        IDrawOrder
    {
        /// <summary>
        /// Gets or sets the IAsset.
        /// </summary>
        /// <value>The asset.</value>
        public IAlmetiaObject Asset { get; set; }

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
        public double Order { get; set; }

        /// <inheritdoc />
        public Plane Plane { get; set; }

        public IStyleComponent[] Styles { get; set; }

        /// <summary>
        /// Builds a new list on each call, so adding to the result does not change the instance.
        /// Contents come first, and the Asset, when set, comes last.
        /// </summary>
        public override ICollection<IAlmetiaObject> Edges
        {
            get
            {
                var edges = new List<IAlmetiaObject>();
                var almetiaObjectEdges = base.Edges;
                if (almetiaObjectEdges is not null)
                {
                    edges.AddRange(almetiaObjectEdges);
                }

                if (Asset is not null)
                {
                    edges.Add(Asset);
                }

                return edges;
            }
        }

        /// <summary>
        /// An Asset must be set: an instance without an Asset is treated as flat even when its
        /// contents are not. Otherwise unflat contents or an unflat Asset make it unflat.
        /// </summary>
        public override bool IsUnflat => Asset is not null && (base.IsUnflat || Asset is IReferable assetReferable && assetReferable.IsReferable());

        /// <summary>
        /// The base first sets the contents from Contains edges. The single Instantiates edge
        /// leaving this instance then replaces Asset with a reference that holds only the target
        /// id. SingleOrDefault throws if there are two such edges. With none, Asset keeps its
        /// current value.
        /// </summary>
        public override void AddEdges(IEnumerable<Edge> edges)
        {
            base.AddEdges(edges);
            var assetEdge = edges.SingleOrDefault(x => x.EdgeType is EdgeType.Instantiates &&
                                                       x.OutObjectId == ObjectId);
            if (assetEdge is not null)
            {
                Asset = new AlmetiaReference
                { ObjectId = assetEdge.InObjectId };
            }
        }

        /// <summary>
        /// Contents are flattened first. The Asset then goes through a local, because a property
        /// cannot be passed by ref; the helper may replace it, and the result is written back.
        /// </summary>
        public override IComplexObject Flatten(ICollection<IReferable> referables)
        {
            base.Flatten(referables);
            IAlmetiaObject asset = Asset;
            this.ComplexObjectFlatten(ref asset, referables);
            Asset = asset;
            return this;
        }

        /// <summary>
        /// Follows the same order as Flatten, using the references map to restore the Asset. Unlike
        /// a content member, a null result is stored as it is.
        /// </summary>
        public override IComplexObject Unflatten(IDictionary<IReferable, IReferable> references)
        {
            base.Unflatten(references);
            IAlmetiaObject asset = Asset;
            this.ComplexObjectUnflatten(ref asset, references);
            Asset = asset;
            return this;
        }

        /// <inheritdoc cref="IKnownAlmetiaObject.AlmetiaObjectEquals"/>
        public override bool Equals(object obj) => this.AlmetiaObjectEquals(obj);

        /// <inheritdoc cref="IKnownAlmetiaObject.GetAlmetiaObjectHashCode"/>
        public override int GetHashCode() => this.AlmetiaObjectGetHashCode();

        /// <summary>
        /// The template is not used here. MemberwiseClone is shallow, so the copy shares the Asset
        /// object and the contents list with the original; only ObjectId and ContainerId are
        /// mapped.
        /// </summary>
        public override IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            var copy = (AlmetiaAssetInstance)MemberwiseClone();
            copy.ObjectId = mapper.MapId(ObjectId);
            copy.ContainerId = mapper.MapId(ContainerId);
            return copy;
        }
    }
}
