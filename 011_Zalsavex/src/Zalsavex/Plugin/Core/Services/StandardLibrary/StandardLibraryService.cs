/*
 * Finds the Standard Library model (a model id plus changeset version) by listing library and
 * managed projects over HTTP, picking one project, then listing that project's models over gRPC
 * and picking one. The result is cached and tagged with the API endpoint it was resolved under.
 * Title block types are then streamed over gRPC at that model's version and cached against the
 * model id and version. One semaphore serializes both slow loads while a separate lock guards the
 * cache fields for quick reads, and each load checks the cache before and after waiting. Endpoint
 * or backend option changes clear the caches, and public calls throw once the service is disposed.
 */
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Serialization.Json.Model;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Services.StandardLibrary
{
    /// <summary>
    /// Resolves Standard Library data from cloud persistence and caches the resolved values.
    /// </summary>
    public sealed class StandardLibraryService : IStandardLibraryService, IDisposable
    {
        /// <summary>
        /// When set, this delegate replaces the whole HTTP and gRPC resolution in
        /// GetLibraryModelAsync; caching and locking still apply around it.
        /// </summary>
        private readonly Func<CancellationToken, Task<StandardLibraryModel>>? resolveOverride;
        /// <summary>
        /// Admits one slow load at a time, shared by library resolution and title block queries; it
        /// is not reentrant, so no code holding it may call a method that waits on it again.
        /// </summary>
        private readonly SemaphoreSlim resolveLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Held only for short synchronous reads and writes of the cache fields, never across an
        /// await, so cache hits never wait behind a running load.
        /// </summary>
        private readonly object cacheGate = new object();
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private readonly PersistenceGrpcClientProvider persistenceGrpcClientProvider;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly ILogger logger;
        private readonly IDisposable? optionsChangeSubscription;
        /// <summary>
        /// Last options seen, compared with each new value to decide whether the caches must be
        /// cleared.
        /// </summary>
        private CorePluginOptions previousOptions;
        private StandardLibraryModel? standardLibraryModel;
        private string? standardLibraryModelEndpoint;
        /// <summary>
        /// Types are stored with the library they were loaded for, so a later library with another
        /// id or version is not served stale types.
        /// </summary>
        private (StandardLibraryModel Library, IReadOnlyList<TitleBlockType> Types)? titleBlockTypes;
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="StandardLibraryService"/> class.
        /// </summary>
        /// <param name="coreOptionsMonitor">Core plugin options.</param>
        /// <param name="persistenceGrpcClientProvider">Persistence gRPC client provider.</param>
        /// <param name="httpClientFactory">HTTP client factory.</param>
        /// <param name="logger">Logger.</param>
        /// <exception cref="ArgumentNullException">Thrown when a dependency is <see langword="null" />.</exception>
        public StandardLibraryService(
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            PersistenceGrpcClientProvider persistenceGrpcClientProvider,
            IHttpClientFactory httpClientFactory,
            ILogger<StandardLibraryService> logger)
            : this(coreOptionsMonitor, persistenceGrpcClientProvider, httpClientFactory, logger, resolveOverride: null)
        {
        }

        /// <summary>
        /// Initializes a new instance for deterministic resolver tests.
        /// </summary>
        /// <param name="coreOptionsMonitor">Core plugin options.</param>
        /// <param name="persistenceGrpcClientProvider">Persistence gRPC client provider.</param>
        /// <param name="httpClientFactory">HTTP client factory.</param>
        /// <param name="logger">Logger.</param>
        /// <param name="resolveOverride">Optional resolver for the complete Standard Library model.</param>
        internal StandardLibraryService(
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            PersistenceGrpcClientProvider persistenceGrpcClientProvider,
            IHttpClientFactory httpClientFactory,
            ILogger<StandardLibraryService> logger,
            Func<CancellationToken, Task<StandardLibraryModel>>? resolveOverride)
        {
            this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull();
            this.persistenceGrpcClientProvider = persistenceGrpcClientProvider.ThrowIfNull();
            this.httpClientFactory = httpClientFactory.ThrowIfNull();
            this.logger = logger.ThrowIfNull();
            this.resolveOverride = resolveOverride;
            // The snapshot is taken before subscribing so the first change notification compares
            // against the values current at construction.
            previousOptions = this.coreOptionsMonitor.CurrentValue;
            optionsChangeSubscription = this.coreOptionsMonitor.OnChange(OnCoreOptionsChanged);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // The flag is set first so a second Dispose returns early; disposing the subscription
            // stops option changes from calling Reset afterwards.
            disposed = true;
            optionsChangeSubscription?.Dispose();
            resolveLock.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />
        public async Task<StandardLibraryModel> GetLibraryModelAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();

            // The endpoint is read once and used both for the cache lookup and to tag the stored
            // result, so the entry records the endpoint current when the call started.
            string endpoint = coreOptionsMonitor.CurrentValue.ApiEndpoint;
            // Fast path without the semaphore: a configured library cached for this same endpoint
            // is returned at once.
            if (TryGetCached(endpoint, out StandardLibraryModel library))
            {
                return library;
            }

            await resolveLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked again after waiting, because another caller may have finished resolving
                // meanwhile; concurrent first calls therefore resolve only once.
                if (TryGetCached(endpoint, out library))
                {
                    return library;
                }

                StandardLibraryModel resolvedLibrary;
                using (TimeMeasurement measurement = new TimeMeasurement(
                    "Resolve Standard Library",
                    logger,
                    thresholdSeconds: null,
                    logAsCritical: true))
                {
                    resolvedLibrary = resolveOverride is null
                        ? await ResolveLibraryModelAsync(cancellationToken).ConfigureAwait(false)
                        : await resolveOverride(cancellationToken).ConfigureAwait(false);
                }

                // Stored even when the library is not configured, but TryGetCached ignores
                // unconfigured entries, so such a result is resolved again on the next call.
                lock (cacheGate)
                {
                    standardLibraryModel = resolvedLibrary;
                    standardLibraryModelEndpoint = endpoint;
                }

                return resolvedLibrary;
            }
            finally
            {
                resolveLock.Release();
            }
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<TitleBlockType>> GetTitleBlockTypesAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();

            // The library is fetched before waiting on resolveLock, because GetLibraryModelAsync
            // waits on the same semaphore and calling it while holding it would block forever.
            StandardLibraryModel library = await GetLibraryModelAsync(cancellationToken).ConfigureAwait(false);
            // An unconfigured library yields an empty list without querying or caching anything.
            if (!library.IsConfigured)
            {
                return Array.Empty<TitleBlockType>();
            }

            IReadOnlyList<TitleBlockType>? cachedTypes = GetCachedTitleBlockTypes(library);
            if (cachedTypes is not null)
            {
                return cachedTypes;
            }

            await resolveLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Second check after waiting, so two concurrent callers for the same model run
                // only one query.
                cachedTypes = GetCachedTitleBlockTypes(library);
                if (cachedTypes is not null)
                {
                    return cachedTypes;
                }

                IReadOnlyList<TitleBlockType> loadedTypes;
                using (TimeMeasurement measurement = new TimeMeasurement(
                    "Query Standard Library title blocks",
                    logger,
                    thresholdSeconds: null,
                    logAsCritical: true))
                {
                    loadedTypes = await QueryTitleBlockTypesAsync(
                        library,
                        cancellationToken).ConfigureAwait(false);
                }

                lock (cacheGate)
                {
                    // Replaces any previous entry; only the types for one library id and version
                    // are kept at a time.
                    titleBlockTypes = (library, loadedTypes);
                }

                return loadedTypes;
            }
            finally
            {
                resolveLock.Release();
            }
        }

        /// <inheritdoc />
        public void Reset()
        {
            // Clears both caches together, so the next calls resolve the library and reload title
            // block types from scratch.
            lock (cacheGate)
            {
                standardLibraryModel = null;
                standardLibraryModelEndpoint = null;
                titleBlockTypes = null;
            }
        }

        private bool TryGetCached(string endpoint, out StandardLibraryModel library)
        {
            lock (cacheGate)
            {
                // All three must hold: an entry exists, it was resolved for this endpoint, and it
                // is configured. For example, an entry cached under endpoint A misses once the
                // current endpoint is B.
                if (standardLibraryModel is StandardLibraryModel cachedLibrary &&
                    standardLibraryModelEndpoint == endpoint &&
                    cachedLibrary.IsConfigured)
                {
                    library = cachedLibrary;
                    return true;
                }
            }

            library = default;
            return false;
        }

        private IReadOnlyList<TitleBlockType>? GetCachedTitleBlockTypes(StandardLibraryModel library)
        {
            lock (cacheGate)
            {
                // Matches by id and version, not by reference: if the library is re-resolved at
                // version 7 while types were cached for version 6, this misses and the types are
                // reloaded.
                if (titleBlockTypes is { } cachedEntry &&
                    cachedEntry.Types is not null &&
                    cachedEntry.Library.ModelId == library.ModelId &&
                    cachedEntry.Library.ModelVersion == library.ModelVersion)
                {
                    return cachedEntry.Types;
                }
            }

            return null;
        }

        private async Task<IReadOnlyList<TitleBlockType>> QueryTitleBlockTypesAsync(
            StandardLibraryModel library,
            CancellationToken cancellationToken)
        {
            // Without a real type tag the query would filter on an unspecified component, so the
            // lookup gives up with a warning and an empty list.
            if (ComponentTypeTags.TagType == ComponentType.Unspecified)
            {
                logger.LogWarning("The TagType component has no type tag. Title block types cannot be read.");
                return Array.Empty<TitleBlockType>();
            }

            // The id is sent as big-endian bytes, and the query is pinned to the library's
            // changeset version so the results match the version used as the cache key.
            QueryRequest request = new QueryRequest
            {
                ModelId = ByteString.CopyFrom(library.ModelId.ToBigEndianBytes()),
                AsOfChangesetVersion = library.ModelVersion
            };

            // Only entities carrying the TagType component are matched, and just the two
            // components that TitleBlockTypeReader uses are requested.
            request.WhereAnyComponents.Add(ComponentTypeTags.TagType);

            request.SelectComponents.Add(ComponentTypeTags.TagType);
            request.SelectComponents.Add(ComponentTypeTags.ParameterDeclarations);

            List<TitleBlockType> loadedTypes = new List<TitleBlockType>();
            using AsyncServerStreamingCall<VersionedEntityResponse> call = persistenceGrpcClientProvider
                .GetReadClient()
                .Query(request, cancellationToken: cancellationToken);
            // The server stream is read to the end; entities that are missing or that
            // TitleBlockTypeReader cannot read are skipped without a log entry.
            await foreach (VersionedEntityResponse response in call.ResponseStream.ReadAllAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                if (response.Entity is not null && TitleBlockTypeReader.TryRead(response.Entity, out TitleBlockType? titleBlockType) &&
                    titleBlockType is not null)
                {
                    loadedTypes.Add(titleBlockType);
                }
            }

            return loadedTypes;
        }

        private async Task<StandardLibraryModel> ResolveLibraryModelAsync(CancellationToken cancellationToken)
        {
            // The kinds parameter is repeated, once for library and once for managed, to request
            // both project kinds in one call.
            HttpResponseMessage projectResponse = await GetHttp(
                "/v1/projects",
                cancellationToken,
                new KeyValuePair<string, string>[]
                {
                    new KeyValuePair<string, string>("kinds", "library"),
                    new KeyValuePair<string, string>("kinds", "managed")
                })
                .ConfigureAwait(false);
            string projectsJson = await projectResponse.ParseResponse().ConfigureAwait(false);
            // A null deserialization result is treated as an empty list, which then ends in the
            // no-project exception below.
            List<ProjectJsonDto> projectDtos = V2Json.Deserialize<List<ProjectJsonDto>>(projectsJson)
                ?? new List<ProjectJsonDto>();
            List<DomainProject> libraryProjects = new List<DomainProject>();
            foreach (ProjectJsonDto dto in projectDtos)
            {
                DomainProject? project = ProjectConverter.ToDomain(dto);
                // Projects that fail conversion or have a null or empty GUID are dropped before
                // counting.
                if (project?.ProjectGuid is Guid projectId &&
                    projectId != Guid.Empty)
                {
                    libraryProjects.Add(project);
                }
            }

            // Throws rather than returning a default, so callers see the failure and nothing is
            // cached.
            if (libraryProjects.Count == 0)
            {
                throw new InvalidOperationException("No Standard Library project is available.");
            }

            if (libraryProjects.Count > 1)
            {
                logger.LogWarning(
                    "Expected 1 Standard Library project. Found {ProjectCount}. The lookup uses the first project.",
                    libraryProjects.Count);
                // Sorting by big-endian id bytes makes the chosen project independent of the order
                // the server returns them in; the first entry after sorting is used.
                libraryProjects.Sort((DomainProject left, DomainProject right) =>
                    CompareBigEndianGuids(left.ProjectGuid!.Value, right.ProjectGuid!.Value));
            }

            // Models come only from the single chosen project, listed through the persistence read
            // client.
            List<Model> models = await GetProjectModels(
                libraryProjects[0],
                persistenceGrpcClientProvider.GetReadClient(),
                cancellationToken).ConfigureAwait(false);
            List<Model> validModels = new List<Model>();
            foreach (Model model in models)
            {
                // Models without an id or with an empty id are discarded, since the id is needed
                // to build the result.
                if (model.ModelId is not null && !model.ModelId.IsEmpty)
                {
                    validModels.Add(model);
                }
            }

            if (validModels.Count == 0)
            {
                throw new InvalidOperationException("The Standard Library project has no model.");
            }

            if (validModels.Count > 1)
            {
                logger.LogWarning(
                    "Expected 1 Standard Library model. Found {ModelCount}. The lookup uses the first model.",
                    validModels.Count);
                // Same deterministic choice for models: the smallest raw id bytes wins.
                validModels.Sort((Model left, Model right) => CompareBytes(left.ModelId.ToByteArray(), right.ModelId.ToByteArray()));
            }

            Model selectedModel = validModels[0];
            // The id bytes are turned back into a Guid, the inverse of the big-endian encoding
            // used when querying.
            Guid modelId = GuidSerializationHelper.FromBigEndianBytes(selectedModel.ModelId);
            return new StandardLibraryModel(modelId, selectedModel.ChangesetVersion);
        }

        private async Task<HttpResponseMessage> GetHttp(
            string url,
            CancellationToken cancellationToken,
            IEnumerable<KeyValuePair<string, string>>? queryParameters = null)
        {
            url = await url.BuildUrlWithQuery(queryParameters).ConfigureAwait(false);
            // The options value is read again here, and the endpoint is joined to the path by
            // plain string concatenation, so the path keeps its leading slash.
            HttpRequestMessage request = new HttpRequestMessage(
                HttpMethod.Get,
                coreOptionsMonitor.CurrentValue.ApiEndpoint + url);
            // Uses the named client ApiHttpClient from the factory rather than one held by the
            // service.
            HttpClient client = httpClientFactory.CreateClient("ApiHttpClient");
            HttpResponseMessage response = await client.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            return await response.EnsureSuccessStatusCode(logger).ConfigureAwait(false);
        }

        private static async Task<List<Model>> GetProjectModels(
            DomainProject project,
            Persistence.PersistenceClient client,
            CancellationToken cancellationToken)
        {
            ByteString projectId = ByteString.CopyFrom(project.ProjectGuid!.Value.ToBigEndianBytes());
            List<Model> models = new List<Model>();
            // Every page is collected before returning, so the caller sees the complete model
            // list.
            await foreach (ListModelsResponse response in client.ListModelsPagesAsync(projectId, cancellationToken))
            {
                models.AddRange(response.Models);
            }

            return models;
        }

        private static int CompareBigEndianGuids(Guid left, Guid right)
        {
            // Compares the big-endian byte forms, the same encoding used for ids sent over gRPC.
            return CompareBytes(left.ToBigEndianBytes(), right.ToBigEndianBytes());
        }

        /// <summary>
        /// Lexicographic order: the first differing byte decides, e.g. {0x01,0x02} before
        /// {0x01,0x03}; if one array is a prefix of the other, the shorter sorts first, so {0x01}
        /// comes before {0x01,0x00}.
        /// </summary>
        private static int CompareBytes(byte[] left, byte[] right)
        {
            int sharedLength = Math.Min(left.Length, right.Length);
            for (int index = 0; index < sharedLength; index++)
            {
                int byteComparison = left[index].CompareTo(right[index]);
                if (byteComparison != 0)
                {
                    return byteComparison;
                }
            }

            return left.Length.CompareTo(right.Length);
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(StandardLibraryService));
            }
        }

        private void OnCoreOptionsChanged(CorePluginOptions options, string optionsName)
        {
            // Endpoints are compared with UriEqual rather than plain string equality; a backend
            // change also clears the caches.
            bool endpointChanged = !previousOptions.ApiEndpoint.UriEqual(options.ApiEndpoint);
            bool backendChanged = previousOptions.Backend != options.Backend;
            // Updated on every notification, so the next change is compared against the latest
            // values.
            previousOptions = options;
            if (endpointChanged || backendChanged)
            {
                Reset();
            }
        }
    }

}
