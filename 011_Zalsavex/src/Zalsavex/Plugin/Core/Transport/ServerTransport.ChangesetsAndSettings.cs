/*
 * Sends changesets, artifacts and user settings to the server as JSON over HTTP. Each public
 * method turns domain objects into request models through the converters and serializes them with
 * AlmetiaJsonSerializer. It then hands the string to PostJsonHttp or PutJsonHttp, which share the
 * class's HTTP client and request-building helpers. Serialization and sending sit in separate try
 * blocks, so the logs show which step failed, and both blocks log and then rethrow. Only the bulk
 * changeset path passes failed requests to StoreFailedRequest, and only user settings wrap HTTP
 * errors in their own exception type.
 */
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Converter;
using Almetia.Core.Serialization.Json.Model;
using Almetia.Core.Serialization.Json.REST;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Transport.Converters;
using Rhino;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipelines;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Transport
{
    public sealed partial class ServerTransport : ITransport
    {
        /// <summary>
        /// This is the PUT counterpart of PostJsonHttp. The body goes through
        /// ThrowIfLargeThanRequestLimit before any request is built, so nothing is sent if that
        /// call throws. The optional organization id is passed to CreateRequest, and the response
        /// goes through EnsureSuccessStatusCode before it is returned.
        /// </summary>
        private async Task<HttpResponseMessage> PutJsonHttp(
            string url,
            string jsonBody,
            CancellationToken cancellationToken,
            Guid? organizationId = null)
        {
            ThrowIfLargeThanRequestLimit(jsonBody);

            var httpRequest = CreateRequest(url, jsonBody, HttpMethod.Put, organizationId);
            var httpResponse = await GetHttpClient().SendAsync(httpRequest, cancellationToken);
            return await EnsureSuccessStatusCode(httpResponse);
        }

        /// <summary>
        /// Posts one changeset to the asset-scoped URL. Unlike SendChangesetV2, a send failure logs
        /// the full request body and the JSON is not passed to StoreFailedRequest.
        /// </summary>
        public async Task SendChangeset(DomainProject project, Guid assetId, DomainChangeset request, CancellationToken cancellationToken)
        {
            var endpointUrl = $"/v1/projects/{project.ProjectId}/assets/{assetId}/changesets";

            string? jsonBody;
            try
            {
                // ToAlmetia may return null. The throw expression turns that into an
                // InvalidOperationException, which the catch below logs with the URL and rethrows
                // like any other serialization error.
                var convertedChangeset = ChangesetRequestConverter.Convert(ChangesetConverter.ToAlmetia(request)
                    ?? throw new InvalidOperationException("Failed to convert domain changeset to Almetia changeset"));

                jsonBody = AlmetiaJsonSerializer.Serialize(convertedChangeset);
            }
            catch (Exception e)
            {
                var message = $"Failed to convert changeset to Json. Url: {endpointUrl}.";
                logger.LogError(e, "{ErrorMessage}", message);
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }

            // Only HttpRequestException is caught here, so cancellation and other exceptions reach
            // the caller without this log entry.
            try
            {
                var httpResponse = await PostJsonHttp(endpointUrl, jsonBody, cancellationToken);
                logger.LogInformation("Send changeset: {StatusCode} Url: {Url}", httpResponse.StatusCode, endpointUrl);
            }
            catch (HttpRequestException e)
            {
                var message = $"Failed to send changeset. Url: {endpointUrl} Request Body: {jsonBody}";
                logger.LogError(e, "{ErrorMessage}", message);
                throw;
            }
        }

        /// <summary>
        /// Uses the same conversion as SendChangeset but targets the project-level changesets URL,
        /// with no asset id. Here endpointUrl only feeds the error log, because SendChangesetBulk
        /// builds the same URL again.
        /// </summary>
        public async Task SendChangesetV2(DomainProject project, DomainChangeset request, CancellationToken cancellationToken)
        {
            var endpointUrl = $"/v1/projects/{project.ProjectId}/assets/changesets";

            string? jsonBody;
            try
            {
                var convertedChangeset = ChangesetRequestConverter.Convert(ChangesetConverter.ToAlmetia(request)
                    ?? throw new InvalidOperationException("Failed to convert domain changeset to Almetia changeset"));
                jsonBody = AlmetiaJsonSerializer.Serialize(convertedChangeset);
            }
            catch (Exception e)
            {
                var message = $"Failed to convert changeset to Json. Url: {endpointUrl}.";
                logger.LogError(e, "{ErrorMessage}", message);
                throw;
            }

            await SendChangesetBulk(request.ChangesetId, jsonBody, project, cancellationToken);
        }

        /// <summary>
        /// Posts an already-serialized changeset. On HttpRequestException it logs the changeset id
        /// without the body, hands the JSON and the id to StoreFailedRequest, then rethrows so the
        /// caller still sees the failure.
        /// </summary>
        private async Task SendChangesetBulk(
            Guid changesetId,
            string jsonString,
            DomainProject project,
            CancellationToken cancellationToken)
        {
            var endpointUrl = $"/v1/projects/{project.ProjectId}/assets/changesets";
            try
            {
                var httpResponse = await PostJsonHttp(endpointUrl, jsonString, cancellationToken);
                logger.LogInformation("DomainChangeset {Id} is sent. Status: {StatusCode} Url: {Url}", changesetId, httpResponse.StatusCode, endpointUrl);
            }
            catch (HttpRequestException e)
            {
                var message = $"Failed to send changeset {changesetId}. Url: {endpointUrl}";
                logger.LogError(e, "{ErrorMessage}", message);
                StoreFailedRequest(jsonString, changesetId);
                throw;
            }
        }

        public async Task SendArtifact(DomainProject project, Guid changesetId, IEnumerable<DomainArtifact> artifacts, CancellationToken cancellationToken)
        {
            var endpointUrl = $"/v1/projects/{project.ProjectId}/changesets/{changesetId}/artifacts";

            // Artifacts whose conversion yields null are dropped silently. If all of them are
            // dropped, a request with an empty Data sequence is still posted.
            var convertedArtifacts = artifacts.Select(a => ArtifactConverter.ToAlmetia(a))
                .Where(a => a != null).ToList();
            // Data is a deferred Select, so the per-artifact projection runs during Serialize
            // inside the try below. A missing ArtifactType becomes its default value, and a
            // missing Data document becomes null.
            var artifactsRequest = new ArtifactCreateRequests()
            {
                Data = convertedArtifacts.Select(a => new ArtifactCreateRequest()
                {
                    ArtifactType = a.ArtifactType.GetValueOrDefault(),
                    ObjectId = a.ObjectId,
                    Data = a.Data?.RootElement
                })
            };

            string jsonString;
            try
            {
                jsonString = AlmetiaJsonSerializer.Serialize(artifactsRequest);
            }
            catch (Exception e)
            {
                var message = $"Failed to convert artifact to JSON. Endpoint: {endpointUrl}.";
                logger.LogError(e, "{ErrorMessage}", message);
                throw;
            }

            try
            {
                // The response is discarded, and nothing is logged on success, unlike the
                // changeset methods.
                await PostJsonHttp(endpointUrl, jsonString, cancellationToken);
            }
            catch (HttpRequestException e)
            {
                var message = $"Failed to send artifact. Endpoint: {endpointUrl}";
                logger.LogError(e, "{ErrorMessage}", message);
                throw;
            }
        }

        /// <summary>
        /// Sends the settings with PUT, wrapped as the PropertyBlob of a UserSettingsRequest.
        /// </summary>
        public async Task SaveUserSettings(UserSettings settings, CancellationToken cancellationToken)
        {
            var endpointUrl = $"/v1/user/settings";

            try
            {
                var jsonString = AlmetiaJsonSerializer.Serialize(new UserSettingsRequest()
                {
                    PropertyBlob = settings,
                });

                var httpResponse = await PutJsonHttp(endpointUrl, jsonString, cancellationToken);
                logger.LogInformation("Send user settings: {StatusCode} Url: {Url}", httpResponse.StatusCode, endpointUrl);
            }
            catch (HttpRequestException e)
            {
                var message = $"Failed to user settings. Url: {endpointUrl}";
                logger.LogError(e, "{ErrorMessage}", message);
                // HTTP failures reach the caller as a PublishUserSettingsException that carries
                // the original as its inner exception. A serialization error is not caught here
                // and surfaces unwrapped.
                throw new PublishUserSettingsException(e.Message, e);
            }
        }
    }
}
