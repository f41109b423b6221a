using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using System;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
    /// <summary>
    /// Converts <see cref="DomainCurves"/> instances to grpc <see cref="Entity"/> instances
    /// carrying an opaque <see cref="Zalsavex.Data.Geometry.V1.Geometry2d"/> component containing
    /// one or more segments in a shared 2D coordinate system.
    /// </summary>
    public static class DomainCurvesToEntityConverter
    {
        /// <summary>
        /// Converts a <see cref="DomainCurves"/> instance to a grpc <see cref="Entity"/>.
        /// </summary>
        /// <remarks>
        /// This method is content-agnostic: it emits all <see cref="DomainCurve"/> segments
        /// as a single <see cref="Geometry2d"/> component without interpreting whether the
        /// group forms a closed path, a perimeter, or any other semantic unit.
        /// Returns <c>null</c> when <see cref="DomainCurves.ObjectId"/> is <see cref="Guid.Empty"/>,
        /// <see cref="DomainCurves.Curves"/> is <c>null</c>, or geometry conversion fails.
        /// </remarks>
        public static Entity ToEntity(DomainCurves domainCurves)
        {
            var curves = domainCurves?.Curves;
            // An empty object id is rejected here, whereas the asset instance converter generates
            // a new one instead.
            if (domainCurves == null || domainCurves.ObjectId == Guid.Empty || curves == null)
            {
                return null;
            }

            // A null builder result, from unsupported or empty segments, suppresses the entity
            // entirely.
            var geometryComponent = Geometry2dComponentBuilder.BuildComponent(curves);
            if (geometryComponent == null)
            {
                return null;
            }

            var entityIdBytes = ByteString.CopyFrom(
                GuidSerializationHelper.ToBigEndianBytes(domainCurves.ObjectId));
            // Only the geometry component is emitted: no name, member, or properties, and
            // ToComponents is not called.
            return new Entity
            {
                EntityId = entityIdBytes,
                Components = { geometryComponent }
            };
        }
    }
}
