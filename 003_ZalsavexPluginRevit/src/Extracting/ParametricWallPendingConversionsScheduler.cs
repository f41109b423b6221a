/*
 * Wall version of the native scheduler. A wall whose type entity has a Zalsavex id is scheduled as
 * a parametric wall together with its base and top level ids and heights; other walls follow the
 * base class's mesh path. Basic wall types are the only types scheduled natively. Under Zalsavex2,
 * openings are also handled here: an opening is scheduled as a wall opening only when its host
 * wall is in the document node, the exporter can export it, and the host was published as an asset
 * instance or natively rather than as a mesh. Levels are looked up in the document node's
 * elements, so a level without a Zalsavex id gives an empty id and a height of 0.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Conversions.NativeGeometry;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System;

namespace Zalsavex.Plugin.Revit.Extracting
{
    internal sealed class ParametricWallPendingConversionsScheduler : NativePendingConversionsScheduler
    {
        /// <summary>
        /// Returns true for any opening under Zalsavex2, even when nothing ends up scheduled, so the
        /// caller won't schedule it in another way.
        /// </summary>
        internal static bool TryScheduleOpening(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase documentNode,
            RevitElementNode node,
            DomainChangeType changeType)
        {
            if (!options.IsZalsavex2 || node.Element is not Opening opening)
            {
                return false;
            }

            ScheduleOpeningOnNativeWall(
                pendingConversions,
                options,
                documentNode,
                node,
                opening,
                changeType);
            return true;
        }

        /// <summary>
        /// The checks run in order and stop at the first failure. Example: a host already published
        /// as DomainMesh fails even when the native geometry index contains it, while a host
        /// published as DomainAssetInstance passes without the index check.
        /// </summary>
        internal static bool PublishesOpening(
            RevitDocumentNodeBase documentNode,
            Opening opening,
            NativeGeometryIndex nativeGeometry)
        {
            return opening.Host is Wall wall
                   && documentNode.Elements.TryGetValue(wall.Id, out RevitElementNode? hostNode)
                   && RevitWallOpeningExporter.CanExport(opening, wall)
                   && (hostNode.DomainObject is DomainAssetInstance
                       || (nativeGeometry.Contains(hostNode) && hostNode.DomainObject is not DomainMesh));
        }

        protected override bool CanSchedule(Element element)
        {
            return element is Wall;
        }

        /// <summary>
        /// Asset instances count as native here, so on Modify a wall last published as an asset
        /// instance is left as it is instead of being switched to a mesh.
        /// </summary>
        protected override bool WasPublishedAsNative(DomainObject? domainObject)
        {
            return domainObject is DomainParametricWall or DomainAssetInstance;
        }

        protected override bool TryScheduleNative(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase documentNode,
            RevitElementNode node,
            DomainChangeType changeType,
            Guid typeEntityId,
            RevitSectionBoxInfo? sectionBoxInfo,
            ILogger logger)
        {
            // The cast holds because CanSchedule admits only Wall before the base class calls this
            // method.
            var wall = (Wall)node.Element;
            (Guid baseLevelEntityId, double baseLevelHeight)?
                baseLevel = ResolveWallLevel(wall, BuiltInParameter.WALL_BASE_CONSTRAINT,
                    documentNode, options);
            (Guid topLevelEntityId, double topLevelHeight)?
                topLevel = ResolveWallTopLevel(wall, documentNode, options);

            // Levels that cannot be resolved are passed as Guid.Empty with height 0 instead of
            // stopping the wall. This method always returns true, so the base class never falls
            // back to a mesh after it.
            pendingConversions.Wall(
                options, node, changeType, typeEntityId,
                baseLevel?.baseLevelEntityId ?? Guid.Empty,
                baseLevel?.baseLevelHeight ?? 0,
                topLevel?.topLevelEntityId ?? Guid.Empty,
                topLevel?.topLevelHeight ?? 0,
                sectionBoxInfo);

            return true;
        }

        protected override void LogStaysNative(ILogger logger, Element element)
        {
            logger.LogDebug(
                "Wall {ElementId} stays a native wall. This publish does not update it as a mesh.",
                element.Id.ToLong());
        }

        protected override void LogStaysMesh(ILogger logger, Element element)
        {
            logger.LogDebug(
                "Wall {ElementId} stays a mesh. This publish does not update it as a native wall.",
                element.Id.ToLong());
        }

        protected override void LogMissingType(ILogger logger, Element element)
        {
            logger.LogWarning(
                "Wall {ElementId} has no wall type entity. The wall publishes as a mesh.",
                element.Id.ToLong());
        }

        protected override bool ShouldTraceMesh(Revit3DConversionOptions options,
            Element element)
        {
            // The trace is written only for Basic walls when native export is on; other wall kinds
            // that go to the mesh path are not traced.
            return options.NativeGeometryExport
                   && element is Wall { WallType.Kind: WallKind.Basic };
        }

        protected override void LogPublishesAsMesh(ILogger logger, Element element)
        {
            logger.LogTrace("Basic wall {ElementId} publishes as a mesh.",
                element.Id.ToLong());
        }

        /// <summary>
        /// Openings get no top level; only the host wall's Zalsavex id and its base level id are
        /// passed.
        /// </summary>
        private static void ScheduleOpeningOnNativeWall(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase documentNode,
            RevitElementNode node,
            Opening opening,
            DomainChangeType changeType)
        {
            if (!PublishesOpening(documentNode, opening, options.NativeGeometry))
            {
                return;
            }

            // Repeats the host lookup to get the wall's Zalsavex id; a host without one gets no
            // opening.
            if (opening.Host is not Wall wall
                || !documentNode.Elements.TryGetValue(wall.Id, out RevitElementNode? hostNode)
                || hostNode.ZalsavexObjectId is not Guid wallEntityId)
            {
                return;
            }

            (Guid baseLevelEntityId, double _)? hostBase = ResolveWallLevel(wall,
                BuiltInParameter.WALL_BASE_CONSTRAINT, documentNode, options);
            // The height from ResolveWallLevel is discarded here, and a missing base level becomes
            // Guid.Empty.
            Guid baseLevelEntityId = hostBase?.baseLevelEntityId ?? Guid.Empty;

            pendingConversions.WallOpening(options, node, changeType, wallEntityId,
                baseLevelEntityId);
        }

        /// <summary>
        /// Returns null when the parameter is absent, the level id is invalid, or the level has no
        /// Zalsavex id. The height is the level elevation multiplied by ToAlmetiaScale, and stays 0 if
        /// the element is not a Level.
        /// </summary>
        private static (Guid entityId, double height)? ResolveWallLevel(
            Wall? wall,
            BuiltInParameter levelParam,
            RevitDocumentNodeBase documentNode,
            Revit3DConversionOptions options)
        {
            if (wall is null)
            {
                return null;
            }

            Parameter? parameter = wall.get_Parameter(levelParam);

            ElementId levelId = parameter?.AsElementId() ?? ElementId.InvalidElementId;

            if (levelId == ElementId.InvalidElementId
                || !documentNode.Elements.TryGetValue(levelId, out RevitElementNode? node)
                || node.ZalsavexObjectId is not Guid levelEntityId)
            {
                return null;
            }

            double levelHeight = 0;
            // The elevation is read from the document element, not from the node. Example: with a
            // scale of 2, an elevation of 10 gives a height of 20.
            if (options.Document.GetElement(levelId) is Level level)
            {
                levelHeight = level.Elevation * options.Units.ToAlmetiaScale;
            }

            return (levelEntityId, levelHeight);
        }

        /// <summary>
        /// Continues only when WALL_HEIGHT_TYPE holds a valid element id. An unconnected top with
        /// an invalid id returns null, which callers turn into Guid.Empty and height 0. When the id
        /// is valid, ResolveWallLevel reads the same parameter a second time.
        /// </summary>
        private static (Guid entityId, double height)? ResolveWallTopLevel(
            Wall? wall,
            RevitDocumentNodeBase documentNode,
            Revit3DConversionOptions options)
        {
            if (wall is null)
            {
                return null;
            }

            Parameter? topLevelParam = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
            ElementId topLevelId = topLevelParam?.AsElementId() ?? ElementId.InvalidElementId;

            if (topLevelId != ElementId.InvalidElementId)
            {
                return ResolveWallLevel(wall, BuiltInParameter.WALL_HEIGHT_TYPE,
                    documentNode, options);
            }

            return null;
        }

        /// <summary>
        /// Only Basic wall types qualify. Together with the base class checks, a type is scheduled
        /// only for Zalsavex2 with native geometry export turned on.
        /// </summary>
        protected override bool CanScheduleType(RevitElementTypeNode node)
        {
            return node.ElementType is WallType { Kind: WallKind.Basic };
        }

        protected override void ScheduleNativeType(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitElementTypeNode node,
            DomainChangeType changeType)
        {
            pendingConversions.WallType(options, node, changeType);
        }
    }
}
