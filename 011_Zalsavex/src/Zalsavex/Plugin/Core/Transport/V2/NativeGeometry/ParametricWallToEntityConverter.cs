using System;
using System.Collections.Generic;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Converters;

namespace Zalsavex.Plugin.Core.Transport.V2.NativeGeometry
{
    /// <summary>
    /// A wall instance: binds the parameters its wall type (ParametricWallAssetToEntityConverter)
    /// declares. The centerline is given in the horizontal world frame; the type's compose step
    /// lifts it to the base level plus the base offset.
    /// </summary>
    public sealed class ParametricWallToEntityConverter : NativeInstanceConverter<DomainParametricWall>
    {
        protected override Guid GetReferenceAssetId(DomainParametricWall wall) => wall.ReferenceAssetId;

        protected override bool CanConvert(DomainParametricWall wall)
        {
            return wall.Centerline is not null
                && MathExtensions.IsFinite(wall.WidthMeters)
                && wall.WidthMeters > 0;
        }

        protected override ParameterBindingsBehavior CreateBindings(DomainParametricWall wall)
        {
            var curve = CurveToModelGeometryConverter.ToGeometryCurve2(wall.Centerline!);
            if (curve is null)
            {
                return null!;
            }

            var topAttached = wall.TopLevelEntityId != Guid.Empty;
            ParameterBindingsBehavior behavior = CreateBindingsHeader(wall.ReferenceAssetId);
            behavior.Bindings[FullyParametricWallParameterNames.Width] = LiteralDouble(wall.WidthMeters);
            behavior.Bindings[FullyParametricWallParameterNames.Curve] = Literal(Any.Pack(curve));
            behavior.Bindings[FullyParametricWallParameterNames.Workplane] = Literal(Any.Pack(HorizontalWorkplane()));
            behavior.Bindings[FullyParametricWallParameterNames.BaseLevelElev] = LevelElevation(wall.BaseLevelEntityId);
            behavior.Bindings[FullyParametricWallParameterNames.BaseOffset] = LiteralDouble(wall.BaseOffsetMeters);
            behavior.Bindings[FullyParametricWallParameterNames.TopLevelElev] = LevelElevation(wall.TopLevelEntityId);
            behavior.Bindings[FullyParametricWallParameterNames.TopOffset] = LiteralDouble(wall.TopOffsetMeters);
            behavior.Bindings[FullyParametricWallParameterNames.TopAttachmentMode] = Literal(Any.Pack(new StringValue
            {
                Value = topAttached
                    ? FullyParametricWallParameterNames.TopAttachmentLevelAbove
                    : FullyParametricWallParameterNames.TopAttachmentUnattachedUp
            }));
            return behavior;
        }

        protected override void AddComponents(List<Component> components, DomainParametricWall wall)
        {
            if (wall.BaseLevelEntityId != Guid.Empty)
            {
                AddPlanarReference(components, wall.BaseLevelEntityId);
            }
        }

        private static Zalsavex.Data.Geometry.V1.CoordinateSystem3 HorizontalWorkplane() => new()
        {
            Origin = new Zalsavex.Data.Geometry.V1.Point3(),
            XAxis = new Zalsavex.Data.Geometry.V1.UnitVector3 { X = 1 },
            ZAxis = new Zalsavex.Data.Geometry.V1.UnitVector3 { Z = 1 },
        };
    }
}
