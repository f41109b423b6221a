/*
 * Turns Level changes in an element diff into pending conversions. Created and modified nodes
 * whose live element is a Level are scheduled with their change type. Deleted nodes whose
 * published domain object is a Revit-owned level are scheduled for deletion by Zalsavex id.
 * Creates and modifies are scheduled before deletes. A node that cannot be scheduled is logged as
 * an error and skipped, and the loop carries on with the remaining nodes.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Extracting
{
    internal static class LevelPendingConversionsScheduler
    {
        /// <summary>
        /// Changes pendingConversions in place and returns nothing. The whole diff is passed on,
        /// but each step reads only its own lists: Created and Modified here, then Deleted.
        /// </summary>
        public static void ScheduleLevels(
            RevitPendingConversionsList pendingConversions,
            Difference<RevitElementNode> elementsDiff,
            Revit3DConversionOptions options,
            ILogger logger)
        {
            ScheduleCreatesOrModifies(pendingConversions, elementsDiff, options, logger);
            ScheduleDeletes(pendingConversions, elementsDiff, options, logger);
        }

        private static void ScheduleCreatesOrModifies(
            RevitPendingConversionsList pendingConversions,
            Difference<RevitElementNode> elementsDiff,
            Revit3DConversionOptions options,
            ILogger logger)
        {
            ScheduleCreateOrModify(pendingConversions, elementsDiff.Created,
                DomainChangeType.Create, options, logger);
            ScheduleCreateOrModify(pendingConversions, elementsDiff.Modified,
                DomainChangeType.Modify, options, logger);
        }

        /// <summary>
        /// The Created and Modified lists go through this same loop and differ only in changeType.
        /// Nodes whose Element is not a Level are skipped without a log entry.
        /// </summary>
        private static void ScheduleCreateOrModify(
            RevitPendingConversionsList pendingConversions,
            List<RevitElementNode> nodes,
            DomainChangeType changeType,
            Revit3DConversionOptions options,
            ILogger logger)
        {
            foreach (RevitElementNode node in nodes)
            {
                if (node.Element is not Level)
                {
                    continue;
                }

                bool scheduled = pendingConversions.Element(options, node, changeType);
                // A false result means the node had no Zalsavex ids to convert against. It is logged
                // and otherwise ignored.
                if (!scheduled)
                {
                    logger.LogError(
                        "Invalid Level node {ElementId}, no Zalsavex IDs.",
                        node.ElementId.ToLong());
                }
            }
        }

        /// <summary>
        /// Deleted nodes are recognised by their previously published domain object, not by
        /// node.Element as in the create and modify path.
        /// </summary>
        private static void ScheduleDeletes(
            RevitPendingConversionsList pendingConversions,
            Difference<RevitElementNode> elementsDiff,
            Revit3DConversionOptions options,
            ILogger logger)
        {
            foreach (RevitElementNode node in elementsDiff.Deleted)
            {
                if (!IsRevitOwnedLevel(node.DomainObject))
                {
                    continue;
                }

                TryScheduleDelete(pendingConversions, node, options, "DeletedLevel", logger); 
            }
        }

        /// <summary>
        /// A null domain object gives false, so a deleted node that was never published is skipped.
        /// </summary>
        private static bool IsRevitOwnedLevel(DomainObject? domainObject)
        {
            return domainObject is DomainLevel
                   && PluginOwnedEntityHelper.IsRevitOwned(domainObject);
        }

        private static void TryScheduleDelete(
            RevitPendingConversionsList pendingConversions,
            RevitElementNode node,
            Revit3DConversionOptions options,
            string conversionName,
            ILogger logger)
        {
            // Deleting by Zalsavex id needs both the object id and its parent id; without them
            // nothing is scheduled.
            if (!node.ZalsavexObjectId.HasValue || !node.ZalsavexParentObjectId.HasValue)
            {
                logger.LogError(
                    "Invalid Level node for delete ({ConversionName}).",
                    conversionName);
                return;
            }

            // The source id comes first from the element id stored on the published object.
            // Without one it falls back to the node's ElementId as a long string, and to an empty
            // string when that id is InvalidElementId. Example: a node with no domain object and
            // ElementId 1234 yields "1234".
            string sourceElementId = node.DomainObject?.ExternalProperties?.RevitObjectBase?.ElementId.ToString()
                                     ?? (node.ElementId != ElementId.InvalidElementId
                                         ? node.ElementId.ToLong().ToString()
                                         : string.Empty);

            // conversionName is "DeletedLevel" for every call from ScheduleDeletes and is also
            // used in the error log above.
            pendingConversions.DeleteObjectByZalsavexId(
                node.ZalsavexObjectId.Value,
                node.ZalsavexParentObjectId.Value,
                sourceElementId,
                conversionName,
                false,
                false,
                options.OwningModelReference);
        }
    }
}
