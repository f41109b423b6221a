/*
 * Copies deep links from the core model into JSON models, either in full or reduced to the id
 * alone.
 */
using JSON = Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Core = Almetia.Core.Model;

    public class DeepLinkConverter
    {
        public static JSON.DeepLink Convert(Core.DeepLink deepLink)
        {
            return new JSON.DeepLink
            {
                ProjectId = deepLink.ProjectId,
                DeepLinkId = deepLink.DeepLinkId,
                Data = deepLink.Data,
                CreatedAt = deepLink.CreatedAt,
                CreatedBy = deepLink.CreatedBy
            };
        }

        /// <summary>
        /// Only DeepLinkId is set, and every other field keeps its default.
        /// </summary>
        public static JSON.DeepLink ConvertToCreateResponse(Core.DeepLink deepLink)
        {
            return new JSON.DeepLink
            {
                DeepLinkId = deepLink.DeepLinkId
            };
        }
    }
}
