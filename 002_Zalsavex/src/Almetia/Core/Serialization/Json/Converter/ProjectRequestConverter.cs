/*
 * Converts project creation requests between the core and JSON models, including unit settings and
 * the default board id.
 */
using JSON = Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Core = Almetia.Core.Model;

    public static class ProjectRequestConverter
    {
        public static JSON.ProjectCreateRequest Convert(Core.ProjectCreateRequest corePrj)
        {
            return new JSON.ProjectCreateRequest
            {
                ProjectName = corePrj.ProjectName,
                OrganizationId = corePrj.OrganizationId,
                Units = UnitSettingsConverter.Convert(corePrj.Units),
                DefaultBoardId = corePrj.DefaultBoardId
            };
        }

        /// <summary>
        /// OrganizationId must be set, because its Value is read without a check. Units may be null
        /// and then stay null.
        /// </summary>
        public static Core.ProjectCreateRequest Convert(JSON.ProjectCreateRequest jsonPrj)
        {
            return new Core.ProjectCreateRequest
            {
                ProjectName = jsonPrj.ProjectName,
                OrganizationId = jsonPrj.OrganizationId.Value,
                Units = Converter.UnitSettingsConverter.Convert(jsonPrj.Units),
                DefaultBoardId = jsonPrj.DefaultBoardId
            };
        }
    }
}
