/*
 * Packs all curves of a DomainCurves object into one entity that holds the single component built
 * by Geometry2dComponentBuilder, keyed by the object's id bytes. A missing object, an empty id, a
 * null curve list or a null component gives a null result.
 */
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class DomainCurvesToEntityConverter
{
    public static Entity ToEntity(DomainCurves domainCurves)
    {
        var curves = domainCurves?.Curves;
        if (domainCurves is null || domainCurves.ObjectId == System.Guid.Empty || curves is null)
        {
            return null;
        }

        var geometryComponent = Geometry2dComponentBuilder.BuildComponent(curves);
        if (geometryComponent is null)
        {
            return null;
        }

        return new Entity
        {
            EntityId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(domainCurves.ObjectId)),
            Components = { geometryComponent }
        };
    }
}
