/*
 * Converts a pending file conversion into a static asset plus its file data. The MIME type is
 * derived from the file path once and shared by the asset and the result, so the two cannot
 * disagree.
 */
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using System;

namespace Zalsavex.Plugin.Core.Conversions.Converters
{
    public class FileConverter : IObjectConverter
    {
        public bool CanConvert(IPendingConversion pendingConversion)
        {
            pendingConversion.ThrowIfNull(nameof(pendingConversion));

            return pendingConversion.IsType<FileConversion>();
        }

        public IConversionResult Convert(IPendingConversion pendingConversion)
        {
            // Call only after CanConvert accepts the object; the cast throws for any other
            // conversion type.
            FileConversion fileConversion = (FileConversion)pendingConversion;

            string path = fileConversion.FilePath;
            DomainMimeType mimeType = path.MimeTypeFromPath();
            DomainStaticAsset domainStaticAsset = new DomainStaticAsset
            {
                Name = fileConversion.Name,
                MimeType = mimeType,
                ObjectId = fileConversion.AssetId,
                Properties = fileConversion.Properties
            };

            // The file data is read from the conversion only here, at the moment the result is
            // built.
            return new FileRepresentationConversionResult(
                    fileConversion.FileData(),
                    mimeType,
                    pendingConversion.OrderNumber,
                    domainStaticAsset,
                    pendingConversion.IsDesignAppObject,
                    pendingConversion.ChangeType
                );
        }
    }
}
