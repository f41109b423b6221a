/*
 * Maps a core deep link to its JSON model, either in full or, for a create response, reduced to
 * the identifier alone.
 */
using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    public class DeepLinkConverter
    {
        public static DeepLink Convert(Almetia.Core.Model.DeepLink deepLink)
        {
            return new DeepLink
            {
                ProjectId = deepLink.ProjectId,
                DeepLinkId = deepLink.DeepLinkId,
                Data = deepLink.Data,
                CreatedAt = deepLink.CreatedAt,
                CreatedBy = deepLink.CreatedBy
            };
        }

        /// <summary>
        /// Only DeepLinkId is set; the project, data and creation fields keep their defaults.
        /// </summary>
        public static DeepLink ConvertToCreateResponse(Almetia.Core.Model.DeepLink deepLink)
        {
            return new DeepLink
            {
                DeepLinkId = deepLink.DeepLinkId,
            };
        }
    }
}
