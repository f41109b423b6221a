/*
 * Maps projects between the core and JSON models and turns a core create request into a JSON
 * project; unit settings go through UnitSettingsConverter, and status travels as a nullable
 * integer.
 */
using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class ProjectConverter
    {
        public static Model.Project Convert(Almetia.Core.Model.Project coreModelProject)
        {
            // An empty GUID is written as null, and the audit fields prefer the resolved user's
            // display name, falling back to the stored identifier when no user object is attached.
            return new Model.Project
            {
                ProjectId = coreModelProject.ProjectId,
                ProjectGuid = coreModelProject.ProjectGuid == System.Guid.Empty ? null : coreModelProject.ProjectGuid,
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
        }

        /// <summary>
        /// Only name, organization, units and status are filled; ProjectId is set to -1, and the
        /// GUID, counts and audit fields stay unset.
        /// </summary>
        public static Model.Project Convert(Almetia.Core.Model.ProjectCreateRequest coreModelProjectCreate)
        {
            return new Model.Project
            {
                ProjectId = -1,
                ProjectName = coreModelProjectCreate.ProjectName,
                OrganizationId = coreModelProjectCreate.OrganizationId,
                Units = UnitSettingsConverter.Convert(coreModelProjectCreate.Units),
                Status = (int?)coreModelProjectCreate.Status
            };
        }

        /// <summary>
        /// Reverses the first overload: a null GUID becomes Guid.Empty, a null status stays null,
        /// and an integer outside the enum is kept as an undefined ProjectStatus value. ModifiedBy
        /// and CreatedBy are taken as they are, so a display name written out earlier comes back in
        /// place of the original identifier.
        /// </summary>
        public static Almetia.Core.Model.Project Convert(Model.Project jsonModelProject)
        {
            return new Almetia.Core.Model.Project
            {
                ProjectId = jsonModelProject.ProjectId,
                ProjectGuid = jsonModelProject.ProjectGuid ?? default,
                ProjectName = jsonModelProject.ProjectName,
                OrganizationId = jsonModelProject.OrganizationId,
                Units = UnitSettingsConverter.Convert(jsonModelProject.Units),
                Status = (Almetia.Core.Model.ProjectStatus?)jsonModelProject.Status,
                NumAssets = jsonModelProject.NumAssets,
                NumBoards = jsonModelProject.NumBoards,
                NumUsers = jsonModelProject.NumUsers,
                ModifiedBy = jsonModelProject.ModifiedBy,
                ModifiedTimestamp = jsonModelProject.ModifiedTimestamp,
                CreatedBy = jsonModelProject.CreatedBy,
                CreatedTimestamp = jsonModelProject.CreatedTimestamp
            };
        }
    }
}
