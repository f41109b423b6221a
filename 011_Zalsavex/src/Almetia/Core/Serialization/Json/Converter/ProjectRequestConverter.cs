/*
 * Builds a core project create request from the REST request, converting units along the way.
 */
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.REST;

namespace Almetia.Core.Serialization.Json.Converter;

public static class ProjectRequestConverter
{
    public static Core.Model.ProjectCreateRequest Convert(REST.ProjectCreateRequest jsonPrj)
    {
        // OrganizationId is read through .Value, so a request without an organization throws
        // InvalidOperationException here.
        var core = new Core.Model.ProjectCreateRequest
        {
            ProjectName = jsonPrj.ProjectName,
            OrganizationId = jsonPrj.OrganizationId.Value,
            Units = UnitSettingsConverter.Convert(jsonPrj.Units),
            DefaultBoardId = jsonPrj.DefaultBoardId
        };

        return core;
    }
}
