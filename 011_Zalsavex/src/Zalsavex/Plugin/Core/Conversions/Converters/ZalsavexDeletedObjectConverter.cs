/*
 * Turns a pending deleted-object conversion into a domain delete-change object carrying the
 * object's id, parent id, parent model and the deleted object itself. Unlike the other converters,
 * the change type is fixed to Delete rather than copied from the pending conversion, and the
 * asset-clear flag is passed on to the result.
 */
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions.Converters
{
    public class ZalsavexDeletedObjectConverter : IObjectConverter
    {
        public bool CanConvert(IPendingConversion pendingConversion)
        {
            pendingConversion.ThrowIfNull(nameof(pendingConversion));

            return pendingConversion.IsType<ZalsavexDeletedObjectConversion>();
        }

        public IConversionResult Convert(IPendingConversion pendingConversion)
        {
            // Relies on CanConvert having accepted this object; a different conversion type makes
            // the cast throw.
            ZalsavexDeletedObjectConversion deletedObjectConversion = (ZalsavexDeletedObjectConversion)pendingConversion;

            DomainDeletedChangeObject deletedDomainObject = new DomainDeletedChangeObject
            {
                ObjectId = deletedObjectConversion.ObjectId,
                ParentObjectId = deletedObjectConversion.ParentObjectId,
                ParentModel = deletedObjectConversion.ParentModel,
                DeletedObject = deletedObjectConversion.DeletedObject,
            };

            // The order number is read from the cast object, which is the same instance as
            // pendingConversion.
            return new ConversionResult(
                    deletedObjectConversion.OrderNumber,
                    new DomainObjects(deletedDomainObject),
                    pendingConversion.IsDesignAppObject,
                    DomainChangeType.Delete,
                    null,
                    deletedObjectConversion.IsAssetClearConversion
                );
        }
    }
}
