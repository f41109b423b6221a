using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Query;
using Zalsavex.Plugin.Core.Serialization.Json.Model;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Transport.V2.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Transport
{
    /// <summary>
    /// Server transport implementation using API version 2.0.
    /// 
    /// This part provides projects, users, and organizations.
    /// </summary>
    public sealed partial class ServerTransport2 : ITransport
    {
        /// <summary>
        /// Get projects for an organization with the specified permission.
        /// Returns projects accessible to the current user with the requested permission level.
        /// </summary>
        /// <param name="organizationId">The organization ID.</param>
        /// <param name="edit">If true, return only projects with EDIT permission; otherwise VIEW permission.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<IEnumerable<DomainProject>?> GetProjectsAsync(Guid organizationId, bool edit,
            CancellationToken cancellationToken)
        {
            // The edit flag picks between the edit and view permission strings that are sent as
            // query fields with the organization ID.
            var dictionary = new Dictionary<string, string>
            {
                { OrganizationIdField, organizationId.ToString() },
                { PermissionField, edit ? "PROJECT:EDIT" : "PROJECT:VIEW" },
            };

            var response = await GetHttp(
                    $"/v1/projects",
                    cancellationToken,
                    dictionary)
                .ParseResponse();

            // A null deserialization result becomes an empty list, so the caller gets an empty
            // collection rather than null.
            var responseContent = V2Json.Deserialize<List<ProjectJsonDto>>(response)
                ?? new List<ProjectJsonDto>();
            // OfType drops entries the converter returns as null, so the list can be shorter than
            // the server's response.
            var mapped = responseContent!
                .Select(ProjectConverter.ToDomain).OfType<DomainProject>().ToList();

            // Author names are filled in only after mapping, so the list handed back already has
            // them. ConfigureAwait(false) lets the rest of the method run without the captured
            // context.
            await EnrichProjectAuthorDisplayNamesAsync(mapped, organizationId, cancellationToken).ConfigureAwait(false);
            return mapped;
        }

        /// <summary>
        /// Return a single project by exact name, or null if not found.
        /// </summary>
        public async Task<DomainProject?> GetProjectAsync(Guid organizationId, string projectName,
            CancellationToken cancellationToken)
        {
            // The lookup goes through GetProjects filtered by name. The first match wins if
            // several are returned, and the result is null when none are.
            var projects = await GetProjects(cancellationToken, projectName);
            return projects.FirstOrDefault();
        }

        /// <summary>
        /// Get project details by GUID.
        /// Returns the full project including name, description, and members.
        /// </summary>
        /// <param name="organizationId">The organization ID containing the project.</param>
        /// <param name="project">The project containing the GUID to look up.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<DomainProject?> GetProjectDetailsAsync(Guid organizationId, DomainProject project,
            CancellationToken cancellationToken)
        {
            // Null and Guid.Empty are both rejected because the GUID becomes part of the request
            // path. The exception is thrown before any request is sent.
            if (project.ProjectGuid == null || project.ProjectGuid == Guid.Empty)
            {
                throw new NotSupportedException(
                    "Zalsavex 2.0 requires a non-empty ProjectGuid to fetch project details.");
            }

            var response = await GetHttp(
                    $"/v1/projects/{project.ProjectGuid}",
                    cancellationToken,
                    null)
                .ParseResponse();

            var dto = V2Json.Deserialize<ProjectJsonDto>(response);

            // The converter may return null. In that case enrichment is skipped and null is
            // returned.
            var domain = ProjectConverter.ToDomain(dto);
            if (domain is not null)
            {
                // Enrichment takes the organization from the converted project, not from the
                // organizationId argument. The single project is wrapped in an array to reuse the
                // list-based helper.
                await EnrichProjectAuthorDisplayNamesAsync(new[] { domain }, domain.OrganizationId, cancellationToken)
                    .ConfigureAwait(false);
            }

            return domain;
        }

        /// <summary>
        /// Get users in a project with their roles.
        /// Returns all members of the project with their assigned roles.
        /// </summary>
        /// <param name="organizationId">The organization ID.</param>
        /// <param name="project">The project to look up users for.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<IEnumerable<DomainUser>?> GetProjectUsersAsync(Guid organizationId, DomainProject project,
            CancellationToken cancellationToken)
        {
            // The same rule as for project details applies: the GUID is required to build the
            // path, and the exception comes before any request.
            if (project.ProjectGuid == null || project.ProjectGuid == Guid.Empty)
            {
                throw new NotSupportedException(
                    "Zalsavex 2.0 requires a non-empty ProjectGuid to fetch project users.");
            }

            var response = await GetHttp(
                    $"/v1/projects/{project.ProjectGuid}/user",
                    cancellationToken,
                    null)
                .ParseResponse();

            var responseContent = V2Json.Deserialize<List<UserDto>>(response)
                ?? new List<UserDto>();
            // Null users are filtered out before Cast, so the cast to the non-nullable type cannot
            // meet a null. ToList materializes the result once.
            return responseContent
                .Select(UserDtoConverter.ToDomain)
                .Where(u => u != null)
                .Cast<DomainUser>()
                .ToList();
        }

        /// <summary>
        /// Get organizations accessible to the current user.
        /// Returns all organizations in which the user is a member.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<IEnumerable<DomainOrganization>?> GetOrganizationsAsync(
            CancellationToken cancellationToken)
        {
            var response = await GetHttp("/v1/organizations", cancellationToken, null)
                .ParseResponse();

            // A null deserialization result is treated as an empty list, so an empty result is
            // never null.
            var responseContent = V2Json.Deserialize<List<OrganizationDto>>(response)
                ?? new List<OrganizationDto>();
            return responseContent
                .Select(OrganizationDtoConverter.ToDomain)
                .Where(o => o != null)
                .Cast<DomainOrganization>()
                .ToList();
        }

        /// <summary>
        /// Get users in an organization.
        /// Returns all members of the organization.
        /// </summary>
        /// <param name="organizationId">The organization ID.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<IEnumerable<DomainUser>?> GetOrganizationUsersAsync(
            Guid organizationId,
            CancellationToken cancellationToken)
        {
            // The organization ID goes straight into the path. Guid.Empty is not rejected here,
            // unlike project GUIDs.
            var response = await GetHttp($"/v1/organizations/{organizationId}/user", cancellationToken, null)
                .ParseResponse();

            var responseContent = V2Json.Deserialize<List<UserDto>>(response)
                ?? new List<UserDto>();
            return responseContent
                .Select(UserDtoConverter.ToDomain)
                .Where(u => u != null)
                .Cast<DomainUser>()
                .ToList();
        }
    }
}
