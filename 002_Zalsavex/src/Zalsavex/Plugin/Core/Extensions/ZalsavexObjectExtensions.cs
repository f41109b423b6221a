using System;
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core.Model.External.Common;
using Almetia.Core.Serialization.Json;
using Zalsavex.Plugin.Core.Models.Metadata;

namespace Zalsavex.Plugin.Core.Extensions
{
    /// <summary>
    /// Classifies assets by their ZalsavexCategory property or by their source tags, and reads
    /// top-level document data.
    /// </summary>
    public static class ZalsavexObjectExtensions
    {
        private const string ZalsavexCategory = "ZalsavexCategory";
        private const string ZalsavexCategoryTopDocument = "TopDocument";
        private const string ZalsavexCategorySheetSet = "SheetSet";
        private const string ZalsavexCategoryLinkedDocument = "LinkedDocument";

        /// <summary>
        /// An asset counts as a geometry asset if either the category or the source tag matches.
        /// </summary>
        public static bool IsGeometryAsset(this IAlmetiaObject almetiaObject)
        {
            return almetiaObject.HasCategory(ZalsavexCategoryTopDocument) ||
                   almetiaObject.HasSourceTag(SourceTagsType.Document);
        }

        public static bool IsSheetSetAsset(this IAlmetiaObject almetiaObject)
        {
            return almetiaObject.HasCategory(ZalsavexCategorySheetSet) ||
                   almetiaObject.HasSourceTag(SourceTagsType.SheetSet);
        }

        public static bool IsLinkedDocumentAsset(this IAlmetiaObject almetiaObject)
        {
            return almetiaObject.HasCategory(ZalsavexCategoryLinkedDocument) ||
                   almetiaObject.HasSourceTag(SourceTagsType.SubDocument);
        }

        /// <summary>
        /// Determines whether this asset has a common-top-level-asset document Id equal to the given documentId.
        /// </summary>
        public static bool HasDocumentId(this IAlmetiaObject targetAsset, Guid documentId)
        {
            // False on a null asset, missing properties, or a DocumentId that is not a valid Guid.
            return targetAsset?.ExternalProperties?.CommonTopLevelAsset != null &&
                   Guid.TryParse(targetAsset.ExternalProperties.CommonTopLevelAsset.DocumentId, out var assetDocId) &&
                   assetDocId == documentId;
        }

        /// <summary>
        /// Determines whether this asset has a category in its external properties equal to the given category.
        /// </summary>
        public static bool HasCategory(this IAlmetiaObject targetAsset, string category)
        {
            // The category comparison is ordinal and case-sensitive.
            return targetAsset?.Properties != null && 
                   targetAsset.Properties.TryGetValue(ZalsavexCategory, out var destinationCategory) && 
                   destinationCategory == category;
        }

        /// <summary>
        /// Determines whether this asset has a given source tag.
        /// </summary>
        public static bool HasSourceTag(this IAlmetiaObject targetAsset, SourceTagsType sourceTag)
        {
            // Unlike the other checks, a null asset throws here; missing source properties give
            // false.
            return targetAsset.SourceProperties?.SourceTags.Contains(sourceTag) is true;
        }

        /// <summary>
        /// Determines whether this asset is a common top level asset.
        /// </summary>
        public static bool IsTopLevelAsset(this IAlmetiaObject almetiaObject)
        {
            return almetiaObject.ExternalProperties?.CommonTopLevelAsset != null;
        }

        public static Fingerprint GetFingerprint(this IAlmetiaObject almetiaObject)
        {
            if (almetiaObject.ExternalProperties?.CommonTopLevelAsset is { } topLevel)
            {
                // The fingerprint is stored as JSON text on the top-level asset, so it is
                // deserialized on each call.
                return AlmetiaJsonSerializer.Deserialize<Fingerprint>(topLevel.Fingerprint);
            }

            return null;
        }

        public static Guid GetDocumentId(this IAlmetiaObject almetiaObject)
        {
            if (almetiaObject.ExternalProperties?.CommonTopLevelAsset is { } topLevel)
            {
                // Throws if the stored DocumentId is not a valid Guid, unlike HasDocumentId, which
                // returns false.
                return Guid.Parse(topLevel.DocumentId);
            }

            return Guid.Empty;
        }
    }
}
