using System;

using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Converter;

using Zalsavex.Plugin.Core.Extensions;

using AlmetiaJsonModel = Almetia.Core.Serialization.Json.Model;

namespace Zalsavex.Plugin.Core.Serialization.Json.Converter;

/// <summary>
/// Conversion between Zalsavex Plugin native objects and Almetia serialized objects in json format.
/// This class provides a workaround for including additional properties in already serialized Almetia json: CreatedByUser and ModifiedByUser.
/// </summary>
/// <remarks>
/// The problem was caused by old Almetia json format considering the created and modified user to be string, not the structured user like in REST.
/// </remarks>
public static class PluginAlmetiaObjectConverter
{
    public static IAlmetiaObject ConvertFromJson(AlmetiaJsonModel.IAlmetiaObject jsonObject)
    {
        IAlmetiaObject almetiaObject = AlmetiaObjectConverter.Convert(jsonObject);

        // A missing UUID becomes Guid.Empty, and the display name comes from the string CreatedBy
        // field of the old JSON format.
        almetiaObject.CreatedByUser = new Almetia.UserManagement.Common.Model.User(jsonObject.CreatedByUuid ?? Guid.Empty, String.Empty) { CustomDisplayName = jsonObject.CreatedBy };
        // ModifiedByUser is built the same way, from ModifiedByUuid and the ModifiedBy string.
        almetiaObject.ModifiedByUser = new Almetia.UserManagement.Common.Model.User(jsonObject.ModifiedByUuid ?? Guid.Empty, String.Empty) { CustomDisplayName = jsonObject.ModifiedBy };

        return almetiaObject;
    }
}
