/*
 * Converts a level into an Entity made of a Level marker, its relative elevation, a default
 * workplane, a default name and a parent Member. A LevelExtent is added when all four extent
 * values are known, and then the level's ToComponents appends more. A null level or one with an
 * empty ObjectId produces null.
 */
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using System;
using System.Collections.Generic;
using Level = Zalsavex.Data.Model.V1.Level;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
    /// <summary>
    /// Converts <see cref="DomainLevel"/> instances to grpc <see cref="Entity"/> instances.
    /// </summary>
    /// <remarks>
    /// Emits a <see cref="ComponentTypeTags.Level"/>, <see cref="ComponentTypeTags.RelativeElevation"/>,
    /// a <see cref="ComponentTypeTags.DefaultWorkplane"/>, a <see cref="ComponentTypeTags.DefaultName"/>, a <see cref="ComponentTypeTags.Member"/> relationship,
    /// and optionally <see cref="ComponentTypeTags.LevelExtent"/>. Further components
    /// are supplied by <see cref="DomainObjectExtensions.ToComponents"/> in the list parameter.
    /// </remarks>
    public static class DomainLevelToEntityConverter
    {
        public static Entity ToEntity(DomainLevel level, Guid modelAssetId)
        {
            if (level == null || level.ObjectId == Guid.Empty)
            {
                return null;
            }

            // A null parent is passed as Guid.Empty, so every level receives a Member component.
            var parentZalsavex2Id =
                PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(
                    level.ParentObjectId ?? Guid.Empty, modelAssetId);
            // A null name is written as an empty string; levels get a DefaultName only.
            var name = level.Name ?? string.Empty;

            // ElevationMeters is copied unchanged into the RelativeElevation value.
            var components = new List<Component>
            {
                new Component
                {
                    // Level and DefaultWorkplane are serialized as empty messages, so only their
                    // tags carry meaning.
                    TypeTag = ComponentTypeTags.Level,
                    Value = new Level().ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.RelativeElevation,
                    Value = new RelativeElevation { Elevation = level.ElevationMeters }.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.DefaultWorkplane,
                    Value = (new DefaultWorkplane()).ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.DefaultName,
                    Value = (new DefaultName { Name = name }).ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Member,
                    Value = GrpcRelationshipFactory.CreateMember(parentZalsavex2Id).ToByteString()
                }
            };

            var extent = CreateLevelExtent(level);
            // Without a complete extent the component is simply omitted.
            if (extent != null)
            {
                components.Add(new Component
                {
                    TypeTag = ComponentTypeTags.LevelExtent,
                    Value = extent.ToByteString()
                });
            }

            // Runs after LevelExtent, so any extra components come last.
            level.ToComponents(components);

            return new Entity
            {
                EntityId = ByteString.CopyFrom(
                    GuidSerializationHelper.ToBigEndianBytes(level.ObjectId)),
                Components = { components }
            };
        }

        /// <summary>
        /// Width, depth and center X/Y must all have values. For example, width 20, depth 15 and
        /// center (5, 3) give a full extent, but a missing center Y returns null even when the
        /// other three are set, so a partial extent is never written.
        /// </summary>
        private static LevelExtent CreateLevelExtent(DomainLevel level)
        {
            if (!level.ExtentWidthMeters.HasValue || !level.ExtentDepthMeters.HasValue ||
                !level.ExtentCenterXMeters.HasValue || !level.ExtentCenterYMeters.HasValue)
            {
                return null;
            }

            return new LevelExtent
            {
                Width = level.ExtentWidthMeters.Value,
                Depth = level.ExtentDepthMeters.Value,
                CenterX = level.ExtentCenterXMeters.Value,
                CenterY = level.ExtentCenterYMeters.Value
            };
        }
    }
}
