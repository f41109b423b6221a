/*
 * Collects pending conversion work items for Rhino objects in one list, in the order they are
 * queued. Object builds a RhinoObjectConversion for a changed object, and DeleteObject builds an
 * ExternalDeletedConversion for a removed one. Both pass through Add, which appends OrderPrefix
 * and then the item's list position to the item's order number. Items returns this same list
 * instance, so callers see every later addition.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model;
using Almetia.Core.Model.Extensions;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Model.Texture;
using Zalsavex.Plugin.Core.Consts;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Alignments;
using Zalsavex.Plugin.Core.Models.Geometry;
using Zalsavex.Plugin.Core.Models.Texts;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Rhino.Conversions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using RAlignment = Almetia.Core.Model.Alignment;

using Rhino.Geometry;
// ReSharper disable once CheckNamespace

namespace Zalsavex.Plugin.Rhino.Extracting
{
    internal class PendingConversionsList
    {
        public RhinoConversionOptions ConversionOptions { get; set; }

        public List<IPendingConversion> Items => pendingConversionQueue;

        private readonly List<IPendingConversion> pendingConversionQueue = new();
        /// <summary>
        /// Set this before queuing to nest items under an outer position. For example, with prefix
        /// [2, 1] and three items already queued, Add appends 2, 1 and then 3 to the next item's
        /// order number.
        /// </summary>
        public int[] OrderPrefix { get; set; } = Array.Empty<int>();

        protected const ExternalIdType RhinoExternalIdType = ExternalIdType.Rhino;


        public void Object(Guid rhinoId, uint hash, string externalId, string name, GeometryBase geometryBase,
            Guid parentObjectId, Material material, ChangeType changeType)
        {

            // The Rhino type name passed on is the runtime class name of the geometry, so a null
            // geometryBase throws here.
            var converter = new RhinoObjectConversion(geometryBase, name, externalId, ExternalIdType.Rhino,
                parentObjectId, rhinoId, hash, geometryBase.GetType().Name, material, changeType);
            Add(converter);
        }


        public void DeleteObject(Guid rhinoId, string externalId, Guid parentObjectId, string rhinoTypeName)
        {
            // The Rhino id is passed on in its string form.
            var deletedConversion = new ExternalDeletedConversion(externalId, ExternalIdType.Rhino, parentObjectId, rhinoId.ToString(), rhinoTypeName);
            Add(deletedConversion);
        }

        protected void Add(IPendingConversion pendingConversion)
        {
            if (OrderPrefix.Length > 0)
                pendingConversion.OrderNumber.AddRange(OrderPrefix);

            // The count is read before the item is added, so the first item gets 0 and each number
            // matches the item's position when it was queued.
            pendingConversion.OrderNumber.Add(pendingConversionQueue.Count);

            pendingConversionQueue.Add(pendingConversion);
        }

        /// <summary>
        /// This overload copies the shared ConversionOptions onto the item only when they are set,
        /// so when they are unset the item keeps its own options. It then queues the item through
        /// the general Add.
        /// </summary>
        protected void Add(RhinoConversionBase pendingConversion)
        {
            if (ConversionOptions != null)
                pendingConversion.ConversionOptions = ConversionOptions;

            Add((IPendingConversion)pendingConversion);
        }
    }
}
