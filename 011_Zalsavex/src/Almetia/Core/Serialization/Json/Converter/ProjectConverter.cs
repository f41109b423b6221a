/*
 * Maps projects between the core domain model and the JSON model, and also builds a JSON project
 * from a core create request. Unit settings go through UnitSettingsConverter, and the status enum
 * travels as a nullable int.
 */
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter;

public static class ProjectConverter
{
    /// <summary>
    /// An unset, default project guid is written as null. For ModifiedBy and CreatedBy, the linked
    /// user's display name is preferred, falling back to the stored identifier when the user object
    /// is null.
    /// </summary>
    public static Serialization.Json.Model.Project Convert(Core.Model.Project coreModelProject)
    {
        var json = new Serialization.Json.Model.Project
        {
            ProjectId = coreModelProject.ProjectId,
            ProjectGuid = coreModelProject.ProjectGuid == default ? null :
                coreModelProject.ProjectGuid,
            ProjectName = coreModelProject.ProjectName,
            OrganizationId = coreModelProject.OrganizationId,
            Units = UnitSettingsConverter.Convert(coreModelProject.Units),
            Status = (int?)coreModelProject.Status,
            NumAssets = coreModelProject.NumAssets,
            NumBoards = coreModelProject.NumBoards,
            NumUsers = coreModelProject.NumUsers,
            ModifiedBy = coreModelProject.ModifiedByUser?.DisplayName ?? coreModelProject.ModifiedBy,
            ModifiedTimestamp = coreModelProject.ModifiedTimestamp,
            CreatedBy = coreModelProject.CreatedByUser?.DisplayName ?? coreModelProject.CreatedBy,
            CreatedTimestamp = coreModelProject.CreatedTimestamp
        };
        
        return json;
         
    }
    
    /// <summary>
    /// Only name, organization, units and status are carried over from the create request.
    /// ProjectId is set to -1, and the guid, counts and timestamps stay at their defaults.
    /// </summary>
    public static Serialization.Json.Model.Project Convert(Core.Model.ProjectCreateRequest coreModelProjectCreate)
    {
        var json = new Serialization.Json.Model.Project
        {
            ProjectId = -1,
            ProjectName = coreModelProjectCreate.ProjectName,
            OrganizationId = coreModelProjectCreate.OrganizationId,
            Units = UnitSettingsConverter.Convert(coreModelProjectCreate.Units),
            Status = (int?)coreModelProjectCreate.Status
        };

        return json;
         
    }

    /// <summary>
    /// A null guid becomes the default value, mirroring the core-to-JSON overload so an unset guid
    /// survives a round trip. The status number is cast to the enum with no range check. ModifiedBy
    /// and CreatedBy receive whatever string the JSON holds, which may be a display name.
    /// </summary>
    public static Core.Model.Project Convert(Serialization.Json.Model.Project jsonModelProject)
    {
        var core = new Core.Model.Project
        {
            ProjectId = jsonModelProject.ProjectId,
            ProjectGuid = jsonModelProject.ProjectGuid ?? default,
            ProjectName = jsonModelProject.ProjectName,
            OrganizationId = jsonModelProject.OrganizationId,
            Units = UnitSettingsConverter.Convert(jsonModelProject.Units),
            Status = (ProjectStatus?)jsonModelProject.Status,
            NumAssets = jsonModelProject.NumAssets,
            NumBoards = jsonModelProject.NumBoards,
            NumUsers = jsonModelProject.NumUsers,
            ModifiedBy = jsonModelProject.ModifiedBy,
            ModifiedTimestamp = jsonModelProject.ModifiedTimestamp,
            CreatedBy = jsonModelProject.CreatedBy,
            CreatedTimestamp = jsonModelProject.CreatedTimestamp
        };

        return core;

    }
}
