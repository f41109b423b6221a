using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Converter;
using Almetia.Core.Serialization.Json.Model;
using Almetia.UserManagement.Common.Model;
using System;

namespace Zalsavex.Plugin.Core.Serialization.Json.Converter
{
    /// <summary>
    /// Almetia and plugin have different users (UserId of type GUID and UserId of type long), this is a workaround.
    /// </summary>
    public static class PluginAlmetiaObjectConverter
    {
        public static Almetia.Core.Model.IAlmetiaObject ConvertFromJson(Almetia.Core.Serialization.Json.Model.IAlmetiaObject jsonObject)
        {
            var result = AlmetiaObjectConverter.Convert(jsonObject);

            // User id is set to Guid.Empty; only the display name from the JSON object is kept.
            result.CreatedByUser = new User(Guid.Empty, string.Empty, null)
            {
                CustomDisplayName = jsonObject.CreatedBy
            };
            result.ModifiedByUser = new User(Guid.Empty, string.Empty, null)
            {
                CustomDisplayName = jsonObject.ModifiedBy
            };
            return result;
        }
    }
}
