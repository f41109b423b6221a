/*
 * Converts a DomainLevel into an API Entity. Five components are always present: a Level marker,
 * RelativeElevation, DefaultWorkplane, DefaultName and Member. A LevelExtent is added only when
 * all four extent values are known. Reference-geometry and external-property components are
 * appended last through DomainObjectExtensions.ToComponents.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;

using DataCore = Zalsavex.Data.Core.V1;
using Geometry = Zalsavex.Data.Geometry.V1;
using Model = Zalsavex.Data.Model.V1;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

/// <summary>
/// public boundary entry point for converting DomainLevel to a Zalsavex.Api.V1 Entity
/// </summary>
public static class DomainLevelToEntityConverter
{
    /// <summary>
    /// Returns null only for a null level or an empty ObjectId. Any other level produces an entity,
    /// even one with no name or parent.
    /// </summary>
    public static Entity? ToEntity(DomainLevel level, Guid modelAssetId)
    {
        if (level is null || level.ObjectId == Guid.Empty)
        {
            return null;
        }

        // A missing parent becomes Guid.Empty before conversion, so the Member component is always
        // written.
        Guid parentObjectId = PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(level.ParentObjectId ?? Guid.Empty, modelAssetId);
        string name = level.Name ?? string.Empty;

        List<Component> components =
        [
            new Component
            {
                // Level and DefaultWorkplane are serialized as empty messages. Their type tags
                // alone mark the entity as a level that provides a default workplane.
                TypeTag = ComponentTypeTags.Level,
                Value = new Model.Level().ToByteString()
            },
            new Component
            {
                TypeTag = ComponentTypeTags.RelativeElevation,
                Value = new Model.RelativeElevation
                {
                    Elevation = level.ElevationMeters
                }.ToByteString()
            },
            new Component
            {
                TypeTag = ComponentTypeTags.DefaultWorkplane,
                Value = new Model.DefaultWorkplane().ToByteString()
            },
            new Component
            {
                TypeTag = ComponentTypeTags.DefaultName,
                Value = new DataCore.DefaultName
                {
                    Name = name
                }.ToByteString()
            },
            new Component
            {
                TypeTag = ComponentTypeTags.Member,
                Value = GrpcRelationshipFactory
                    .CreateMember(parentObjectId)
                    .ToByteString()
            }
        ];

        // Returns null unless all four extent properties have values, so a partial extent is never
        // written.
        if (CreateLevelExtent(level) is { } levelExtent)
        {
            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.LevelExtent,
                Value = levelExtent.ToByteString()
            });
        }

        level.ToComponents(components);

        Entity entity = new()
        {
            EntityId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(level.ObjectId))
        };

        entity.Components.Add(components);

        return entity;
    }

    private static LevelExtent? CreateLevelExtent(DomainLevel level)
    {
        // This is all-or-nothing: width 10, depth 8 and CenterX 0 with CenterY null give null, and
        // the entity gets no LevelExtent.
        if (level.ExtentWidthMeters is not { } width
            || level.ExtentDepthMeters is not { } depth
            || level.ExtentCenterXMeters is not { } centerX
            || level.ExtentCenterYMeters is not { } centerY)
        {
            return null;
        }

        return new LevelExtent
        {
            Width = width,
            Depth = depth,
            CenterX = centerX,
            CenterY = centerY
        };
    }
}
