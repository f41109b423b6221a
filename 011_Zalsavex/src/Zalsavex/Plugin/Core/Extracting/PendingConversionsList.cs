/*
 * Accumulates pending conversions in insertion order and stamps each with an order number: the
 * current OrderPrefix followed by its queue position. Deletions are queued through
 * DeleteObjectByZalsavexId, and Items exposes the live list itself rather than a copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Extracting
{
    public class PendingConversionsList
    {
        private readonly List<IPendingConversion> pendingConversionQueue = new List<IPendingConversion>();

        public int[] OrderPrefix { get; set; } = Array.Empty<int>();

        public List<IPendingConversion> Items { get => pendingConversionQueue; }

        public void DeleteObjectByZalsavexId(Guid zalsavexId, Guid parentObjectId, string internalId, string internalTypeName, bool isAssetClearConversion = false, bool isDesignAppObject = false, DomainDocumentAssetReference parentModel = null, DomainObject deletedObject = null)
        {
            this.Add(new ZalsavexDeletedObjectConversion(zalsavexId, parentObjectId, internalId, internalTypeName, isAssetClearConversion, isDesignAppObject, parentModel, deletedObject));
        }

        protected void Add(IPendingConversion pendingConversion)
        {
            if (this.OrderPrefix.Length > 0)
            {
                pendingConversion.OrderNumber.AddRange(this.OrderPrefix);
            }

            // The position is the count before insertion, so with OrderPrefix [2, 5] and three
            // items already queued, the new entry's number ends 2, 5, 3. Changing OrderPrefix
            // affects only later additions.
            pendingConversion.OrderNumber.Add(this.pendingConversionQueue.Count);
            this.pendingConversionQueue.Add(pendingConversion);
        }
    }
}
