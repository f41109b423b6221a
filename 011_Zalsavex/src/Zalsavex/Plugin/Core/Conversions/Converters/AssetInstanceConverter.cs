/*
 * Turns a pending asset-instance conversion into a single domain asset instance wrapped in a
 * conversion result. CanConvert gates the type, and Convert then copies the instance's id, parent,
 * referenced asset, name, properties, transform and source properties field for field. The order
 * number, design-app flag and change type are carried through unchanged.
 */
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using System;

namespace Zalsavex.Plugin.Core.Conversions.Converters
{
    public class AssetInstanceConverter : IObjectConverter
    {
        public bool CanConvert(IPendingConversion pendingConversion)
        {
            pendingConversion.ThrowIfNull(nameof(pendingConversion));
            return pendingConversion.IsType<AssetInstanceConversion>();
        }

        public IConversionResult Convert(IPendingConversion pendingConversion)
        {
            // The direct cast assumes CanConvert accepted this object; any other conversion type
            // makes the cast throw InvalidCastException instead of yielding null.
            AssetInstanceConversion assetInstanceConversion = (AssetInstanceConversion)pendingConversion;

            DomainAssetInstance domainAssetInstance = new DomainAssetInstance
            {
                ObjectId = assetInstanceConversion.ObjectId,
                ParentObjectId = assetInstanceConversion.ParentObjectId,
                ReferenceAssetId = assetInstanceConversion.ReferenceAssetId,
                Name = assetInstanceConversion.Name,
                Properties = assetInstanceConversion.Properties,
                TransformationMatrix = assetInstanceConversion.TransformationMatrix,
                SourceProperties = assetInstanceConversion.SourceProperties
            };
            return new ConversionResult(
                    assetInstanceConversion.OrderNumber,
                    new DomainObjects(domainAssetInstance),
                    pendingConversion.IsDesignAppObject,
                    pendingConversion.ChangeType
                );
        }
    }
}
