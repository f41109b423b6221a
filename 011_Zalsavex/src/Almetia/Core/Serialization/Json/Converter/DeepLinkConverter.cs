/*
 * Converts core deep links to the JSON deep link model, either fully or with only the id for a
 * create response.
 */
using Model = Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    public class DeepLinkConverter
    {
        public static Model.DeepLink Convert(Almetia.Core.Model.DeepLink deepLink)
        {
            return new Model.DeepLink
            {
                ProjectId = deepLink.ProjectId,
                DeepLinkId = deepLink.DeepLinkId,
                Data = deepLink.Data,
                CreatedAt = deepLink.CreatedAt,
                CreatedBy = deepLink.CreatedBy
            };
        }

        /// <summary>
        /// Only DeepLinkId is set. ProjectId, Data, CreatedAt and CreatedBy keep their default
        /// values.
        /// </summary>
        public static Model.DeepLink ConvertToCreateResponse(Almetia.Core.Model.DeepLink deepLink)
        {
            return new Model.DeepLink
            {
                DeepLinkId = deepLink.DeepLinkId
            };
        }
    }
}
