/*
 * Converts projects between the core and JSON models, including unit settings through
 * UnitSettingsConverter. Outbound, user display names are preferred over the stored creator and
 * modifier strings. A project creation request can also be shaped as a JSON project before it has
 * an id.
 */
using System;
using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Core = Almetia.Core.Model;

    public static class ProjectConverter
    {
        /// <summary>
        /// ModifiedBy falls back to the stored string when ModifiedByUser is null. For example, a
        /// null user with a stored ModifiedBy value yields that stored value. CreatedBy follows the
        /// same rule.
        /// </summary>
        public static Project Convert(Core.Project coreModelProject)
        {
            return new Project
            {
                ProjectId = coreModelProject.ProjectId,
                ProjectName = coreModelProject.ProjectName,
                OrganizationId = coreModelProject.OrganizationId,
                Units = UnitSettingsConverter.Convert(coreModelProject.Units),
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
        /// The project has no id yet, so -1 is used as a placeholder. Counts and audit fields keep
        /// their defaults.
        /// </summary>
        public static Project Convert(Core.ProjectCreateRequest coreModelProjectCreate)
        {
            return new Project
            {
                ProjectId = -1,
                ProjectName = coreModelProjectCreate.ProjectName,
                OrganizationId = coreModelProjectCreate.OrganizationId,
                Units = UnitSettingsConverter.Convert(coreModelProjectCreate.Units)
            };
        }

        /// <summary>
        /// Only the plain ModifiedBy and CreatedBy strings come back. User objects are not rebuilt.
        /// </summary>
        public static Core.Project Convert(Project jsonModelProject)
        {
            return new Core.Project
            {
                ProjectId = jsonModelProject.ProjectId,
                ProjectName = jsonModelProject.ProjectName,
                OrganizationId = jsonModelProject.OrganizationId,
                Units = UnitSettingsConverter.Convert(jsonModelProject.Units),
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
