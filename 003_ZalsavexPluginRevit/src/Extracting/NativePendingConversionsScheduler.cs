/*
 * Template for scheduling an element or its type either as a native, type-based object or as a
 * mesh. Subclasses decide which elements and types qualify, how a native schedule is built and
 * what gets logged, while Schedule fixes the shared decision order. On Modify, an element whose
 * native or mesh form would change keeps its previous form. A native attempt that fails, or a type
 * without a Zalsavex id, falls back to the mesh path. Both entry points return false when the
 * options or the element or type are rejected, leaving the item unscheduled here.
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
    internal abstract class NativePendingConversionsScheduler
    {
        protected abstract bool CanSchedule(Element element);

        protected abstract bool WasPublishedAsNative(DomainObject? domainObject);

        protected abstract bool TryScheduleNative(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase documentNode,
            RevitElementNode node,
            DomainChangeType changeType,
            Guid typeEntityId,
            RevitSectionBoxInfo? sectionBoxInfo,
            ILogger logger);

        protected abstract void LogStaysNative(ILogger logger, Element element);

        protected abstract void LogStaysMesh(ILogger logger, Element element);

        protected abstract void LogMissingType(ILogger logger, Element element);

        protected abstract bool ShouldTraceMesh(Revit3DConversionOptions options,
            Element element);

        protected abstract void LogPublishesAsMesh(ILogger logger, Element element);

        protected abstract bool CanScheduleType(RevitElementTypeNode node);

        protected abstract void ScheduleNativeType(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitElementTypeNode node,
            DomainChangeType changeType);

        /// <summary>
        /// Returns false only when the options are not Zalsavex2 or CanSchedule rejects the
        /// element. Every other path either schedules something or deliberately leaves the element
        /// as it was last published, and returns true.
        /// </summary>
        internal bool Schedule(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase documentNode,
            RevitElementNode node,
            DomainChangeType changeType,
            RevitSectionBoxInfo? sectionBoxInfo,
            ILogger logger)
        {
            if (!options.IsZalsavex2 || !CanSchedule(node.Element))
            {
                return false;
            }

            Element element = node.Element;
            // The previous form is only considered for Modify; for Create it counts as not native.
            bool wasPublishedAsNative = changeType == DomainChangeType.Modify
                                        && WasPublishedAsNative(node.DomainObject);
            // A type node from the native geometry index means the element would publish natively
            // in this run.
            RevitElementTypeNode? typeNode = options.NativeGeometry.GetTypeNode(node);
            bool publishesAsNativeNow = typeNode is not null;

            // A change of form is not applied on Modify. Example: a wall last published as a mesh
            // whose type now resolves gives was=false and now=true, so it is logged as staying a
            // mesh and scheduled as a plain element. In the reverse case it is logged as staying
            // native and nothing is scheduled.
            if (wasPublishedAsNative != publishesAsNativeNow
                && changeType == DomainChangeType.Modify)
            {
                if (wasPublishedAsNative)
                {
                    LogStaysNative(logger, element);
                    return true;
                }

                LogStaysMesh(logger, element);
                pendingConversions.Element(options, node, changeType, sectionBoxInfo);
                return true;
            }

            // The native path needs the type entity's Zalsavex id. If native scheduling fails, the
            // element falls through to mesh scheduling.
            if (typeNode?.ZalsavexObjectId is Guid typeEntityId)
            {
                if (TryScheduleNative(
                    pendingConversions,
                    options,
                    documentNode,
                    node,
                    changeType,
                    typeEntityId,
                    sectionBoxInfo,
                    logger))
                {
                    return true;
                }
            }
            else if (typeNode is not null)
            {
                if (wasPublishedAsNative)
                {
                    LogStaysNative(logger, element);
                    return true;
                }

                LogMissingType(logger, element);
            }
            else if (ShouldTraceMesh(options, element))
            {
                LogPublishesAsMesh(logger, element);
            }

            // Mesh fallback for every case that did not return above, including a failed
            // TryScheduleNative.
            pendingConversions.Element(options, node, changeType, sectionBoxInfo);
            return true;
        }

        /// <summary>
        /// Returns true only after ScheduleNativeType has been called for a type accepted by
        /// CanScheduleType.
        /// </summary>
        internal bool ScheduleType(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitElementTypeNode node,
            DomainChangeType changeType)
        {
            // Wall types are scheduled only for Zalsavex2 and only when native geometry export is on.
            if (!options.IsZalsavex2 || !options.NativeGeometryExport || !CanScheduleType(node))
            {
                return false;
            }

            ScheduleNativeType(pendingConversions, options, node, changeType);
            return true;
        }
    }
}
