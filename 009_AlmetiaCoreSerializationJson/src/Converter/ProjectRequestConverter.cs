using Almetia.Core.Serialization.Json.REST;
using Project = Almetia.Core.Model.Project;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class ProjectRequestConverter
    {
        /// <summary>
        /// Converts a JSON to core <see cref="Project"/> model.
        /// </summary>
        /// <param name="jsonPrj">The project to convert.</param>
        /// <returns>The CLR project objects.</returns>
        public static Almetia.Core.Model.ProjectCreateRequest Convert(ProjectCreateRequest jsonPrj)
        {
            // OrganizationId is dereferenced with Value, so a request without it throws
            // InvalidOperationException here.
            return new Almetia.Core.Model.ProjectCreateRequest
            {
                ProjectName = jsonPrj.ProjectName,
                OrganizationId = jsonPrj.OrganizationId!.Value,
                Units = UnitSettingsConverter.Convert(jsonPrj.Units),
                DefaultBoardId = jsonPrj.DefaultBoardId
            };
        }
    }
}
