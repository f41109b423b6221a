/*
 * Resolves the standard library model, a model id with a changeset version, and the title-block
 * types stored in it, and caches both. GetLibraryModelAsync lists library and managed projects
 * over HTTP at the configured API endpoint, picks one project, then picks one of its models
 * through the persistence gRPC read client. GetTitleBlockTypesAsync gets that model first, then
 * queries it at that version for tagged entities and reads them with TitleBlockTypeReader. Both
 * getters check the cache under cacheGate, then recheck it while holding one shared SemaphoreSlim,
 * so at most one resolution or query runs at a time. A change of endpoint or backend in the
 * options, or a call to Reset, clears both caches.
 */
using System.Net.Http;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using ProjectJsonDto = Almetia.Core.Serialization.Json.Model.Project;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Utilities;
using Google.Protobuf;
using Microsoft.Extensions.Options;

namespace Zalsavex.Plugin.Core.Services.StandardLibrary
{
    public sealed class StandardLibraryService : IStandardLibraryService, IDisposable
    {
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private readonly PersistenceGrpcClientProvider persistenceGrpcClientProvider;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly ILogger logger;
        private readonly IDisposable? optionsChangeSubscription;
        /// <summary>
        /// When set, this delegate replaces the HTTP and gRPC lookup in GetLibraryModelAsync; only
        /// the internal constructor can supply it.
        /// </summary>
        private readonly Func<CancellationToken, Task<StandardLibraryModel>>? resolveOverride;
        /// <summary>
        /// Guards the slow resolve and query paths of both getters, while cacheGate only guards the
        /// short reads and writes of the cached fields.
        /// </summary>
        private readonly SemaphoreSlim resolveLock = new(1, 1);
        private readonly object cacheGate = new();
        private CorePluginOptions previousOptions;
        private StandardLibraryModel? standardLibraryModel;
        /// <summary>
        /// Records the endpoint the cached model was resolved for; the model is reused only while
        /// the current endpoint equals it.
        /// </summary>
        private string? standardLibraryModelEndpoint;
        /// <summary>
        /// Keeps the types together with the model they were read from, so they are reused only for
        /// a model with the same id and version.
        /// </summary>
        private (StandardLibraryModel Model, IReadOnlyList<TitleBlockType> TitleBlockTypes)? titleBlockTypes;
        private bool disposed;

        public StandardLibraryService(
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            PersistenceGrpcClientProvider persistenceGrpcClientProvider,
            IHttpClientFactory httpClientFactory,
            ILogger<StandardLibraryService> logger)
            : this(coreOptionsMonitor, persistenceGrpcClientProvider, httpClientFactory, logger, null)
        {
        }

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
            // Taken before subscribing, so the first change notification has earlier options to
            // compare against.
            previousOptions = this.coreOptionsMonitor.CurrentValue;
            optionsChangeSubscription = this.coreOptionsMonitor.OnChange(OnCoreOptionsChanged);
        }

        /// <summary>
        /// Unsubscribes from option changes and disposes the semaphore; after this, both getters
        /// throw ObjectDisposedException, and a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            optionsChangeSubscription?.Dispose();
            resolveLock.Dispose();
            GC.SuppressFinalize(this);
        }

        public async Task<StandardLibraryModel> GetLibraryModelAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();

            // Read once and stored with the resolved model, so a later call made under a different
            // endpoint misses the cache and resolves again.
            var endpoint = coreOptionsMonitor.CurrentValue.ApiEndpoint;
            // Fast path that avoids the semaphore when a usable model is already cached.
            if (TryGetCached(endpoint, out var cached))
            {
                return cached;
            }

            await resolveLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked again after the wait, because another caller may have filled the cache
                // while this one was waiting.
                if (TryGetCached(endpoint, out cached))
                {
                    return cached;
                }

                StandardLibraryModel library;
                using (new TimeMeasurement("Resolve Standard Library", logger))
                {
                    library = resolveOverride is null
                        ? await ResolveLibraryModelAsync(cancellationToken).ConfigureAwait(false)
                        : await resolveOverride(cancellationToken).ConfigureAwait(false);
                }

                lock (cacheGate)
                {
                    // Even an unconfigured model is stored here, but TryGetCached ignores
                    // unconfigured models, so such a result is resolved again on every call.
                    standardLibraryModel = library;
                    standardLibraryModelEndpoint = endpoint;
                }

                return library;
            }
            finally
            {
                resolveLock.Release();
            }
        }

        public async Task<IReadOnlyList<TitleBlockType>> GetTitleBlockTypesAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();

            var library = await GetLibraryModelAsync(cancellationToken).ConfigureAwait(false);
            // An unconfigured library yields an empty list, and nothing is cached for it.
            if (!library.IsConfigured)
            {
                return Array.Empty<TitleBlockType>();
            }

            var cached = GetCachedTitleBlockTypes(library);
            if (cached != null)
            {
                return cached;
            }

            await resolveLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Same recheck as in GetLibraryModelAsync, since another caller may have queried
                // the same model while this one waited.
                cached = GetCachedTitleBlockTypes(library);
                if (cached != null)
                {
                    return cached;
                }

                IReadOnlyList<TitleBlockType> types;
                using (new TimeMeasurement("Query Standard Library title blocks", logger))
                {
                    types = await QueryTitleBlockTypesAsync(library, cancellationToken).ConfigureAwait(false);
                }

                lock (cacheGate)
                {
                    // Any result is cached, including an empty list from a skipped query or from a
                    // model with no readable title blocks.
                    titleBlockTypes = (library, types);
                }

                return types;
            }
            finally
            {
                resolveLock.Release();
            }
        }

        /// <summary>
        /// Clears both caches under cacheGate only; it does not wait on resolveLock, so a
        /// resolution already in progress can still store its result afterwards.
        /// </summary>
        public void Reset()
        {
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
                var cached = standardLibraryModel;
                // A hit needs a cached model, a matching endpoint string and a configured model;
                // any other case reports a miss with a default value.
                if (cached is { } value && standardLibraryModelEndpoint == endpoint && value.IsConfigured)
                {
                    library = value;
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
                var cached = titleBlockTypes;
                // Matches by ModelId and ModelVersion rather than by reference, so a model
                // resolved again with the same id and version reuses the stored types.
                if (cached is { TitleBlockTypes: not null }
                    && cached.Value.Model.ModelId == library.ModelId
                    && cached.Value.Model.ModelVersion == library.ModelVersion)
                {
                    return cached.Value.TitleBlockTypes;
                }
            }

            return null;
        }

        private async Task<IReadOnlyList<TitleBlockType>> QueryTitleBlockTypesAsync(
            StandardLibraryModel library,
            CancellationToken cancellationToken)
        {
            // When the tag-type component has no type tag, no query is sent, and the caller caches
            // the resulting empty list.
            if (ComponentTypeTags.TagType == 0)
            {
                logger.LogWarning("The TagType component has no type tag. Title block types cannot be read.");
                return Array.Empty<TitleBlockType>();
            }

            // The model id goes over the wire as big-endian GUID bytes, and AsOfChangesetVersion
            // reads the model as it was at the resolved changeset.
            var request = new QueryRequest
            {
                ModelId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(library.ModelId)),
                AsOfChangesetVersion = library.ModelVersion
            };

            // Filters to entities that carry the tag-type component and selects it together with
            // the parameter declarations, the two components TitleBlockTypeReader looks at.
            request.WhereAnyComponents.Add(ComponentTypeTags.TagType);
            request.SelectComponents.Add(ComponentTypeTags.TagType);
            request.SelectComponents.Add(ComponentTypeTags.ParameterDeclarations);

            var types = new List<TitleBlockType>();
            using var call = persistenceGrpcClientProvider.GetReadClient().Query(request, cancellationToken: cancellationToken);
            // The whole stream is read before returning, and entities that cannot be read as title
            // blocks are skipped without a log entry.
            await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                if (response.Entity != null && TitleBlockTypeReader.TryRead(response.Entity, out var titleBlock) && titleBlock != null)
                {
                    types.Add(titleBlock);
                }
            }

            return types;
        }

        private async Task<StandardLibraryModel> ResolveLibraryModelAsync(CancellationToken cancellationToken)
        {
            // The repeated "kinds" key asks for both library and managed projects in one request.
            var response = await GetHttp(
                    "/v1/projects",
                    cancellationToken,
                    [
                        new KeyValuePair<string, string>("kinds", "library"),
                        new KeyValuePair<string, string>("kinds", "managed")
                    ])
                .ConfigureAwait(false);

            var json = await response.ParseResponse().ConfigureAwait(false);
            // A null deserialization counts as an empty list, which then ends in the "No Standard
            // Library project" exception.
            var projectsJson = V2Json.Deserialize<List<ProjectJsonDto>>(json) ?? new List<ProjectJsonDto>();
            var projects = new List<DomainProject>();
            foreach (var projectJson in projectsJson)
            {
                var project = ProjectConverter.ToDomain(projectJson);
                // Projects whose converted GUID is missing or empty are dropped before counting.
                if (project?.ProjectGuid is { } projectGuid && projectGuid != Guid.Empty)
                {
                    projects.Add(project);
                }
            }

            if (projects.Count == 0)
            {
                throw new InvalidOperationException("No Standard Library project is available.");
            }

            if (projects.Count > 1)
            {
                logger.LogWarning(
                    "Expected 1 Standard Library project. Found {ProjectCount}. The lookup uses the first project.",
                    projects.Count);
                // Sorting by big-endian GUID bytes makes projects[0] the same project on each
                // call, whatever order the server returns; with exactly one project no sort is
                // needed.
                projects.Sort((left, right) => CompareBigEndianGuids(left.ProjectGuid!.Value, right.ProjectGuid!.Value));
            }

            var client = persistenceGrpcClientProvider.GetReadClient();
            // Models from every page of the listing are gathered before one is chosen.
            var modelsResponse = await GetProjectModels(projects[0], client, cancellationToken).ConfigureAwait(false);
            var models = new List<Model>();
            foreach (var candidate in modelsResponse)
            {
                if (candidate.ModelId != null && !candidate.ModelId.IsEmpty)
                {
                    models.Add(candidate);
                }
            }

            if (models.Count == 0)
            {
                throw new InvalidOperationException("The Standard Library project has no model.");
            }

            if (models.Count > 1)
            {
                logger.LogWarning(
                    "Expected 1 Standard Library model. Found {ModelCount}. The lookup uses the first model.",
                    models.Count);
                // Models are ordered by their raw id bytes, so the model picked below does not
                // depend on listing order.
                models.Sort((left, right) => CompareBytes(left.ModelId.ToByteArray(), right.ModelId.ToByteArray()));
            }

            var model = models[0];
            var modelId = GuidSerializationHelper.FromBigEndianBytes(model.ModelId);
            // The chosen model's changeset version becomes the version that later title-block
            // queries read at.
            return new StandardLibraryModel(modelId, model.ChangesetVersion);
        }

        private async Task<HttpResponseMessage> GetHttp(
            string url,
            CancellationToken cancellationToken,
            IEnumerable<KeyValuePair<string, string>>? queryParameters = null)
        {
            url = await url.BuildUrlWithQuery(queryParameters).ConfigureAwait(false);
            // The path and query are appended to the current endpoint by plain string
            // concatenation.
            var request = new HttpRequestMessage(HttpMethod.Get, coreOptionsMonitor.CurrentValue.ApiEndpoint + url);
            var response = await httpClientFactory.CreateClient("ApiHttpClient").SendAsync(request, cancellationToken).ConfigureAwait(false);
            return await response.EnsureSuccessStatusCode(logger).ConfigureAwait(false);
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(StandardLibraryService));
            }
        }

        private static async Task<List<Model>> GetProjectModels(
            DomainProject project,
            Persistence.PersistenceClient client,
            CancellationToken cancellationToken)
        {
            var projectId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(project.ProjectGuid!.Value));
            var models = new List<Model>();
            // Each page's models are appended in page order.
            await foreach (var response in client.ListModelsPagesAsync(projectId, cancellationToken).ConfigureAwait(false))
            {
                models.AddRange(response.Models);
            }

            return models;
        }

        private static int CompareBigEndianGuids(Guid left, Guid right)
            => CompareBytes(GuidSerializationHelper.ToBigEndianBytes(left), GuidSerializationHelper.ToBigEndianBytes(right));

        /// <summary>
        /// Lexicographic byte comparison: {1,2} against {1,3} returns -1 at index 1, and {1,2}
        /// against {1,2,0} shares its prefix, so the shorter array sorts first and the result is
        /// -1.
        /// </summary>
        private static int CompareBytes(byte[] left, byte[] right)
        {
            var compared = Math.Min(left.Length, right.Length);
            for (var index = 0; index < compared; index++)
            {
                var result = left[index].CompareTo(right[index]);
                if (result != 0)
                {
                    return result;
                }
            }

            return left.Length.CompareTo(right.Length);
        }

        private void OnCoreOptionsChanged(CorePluginOptions options, string? name)
        {
            // Only the endpoint, compared with UriEqual, and the backend matter; other option
            // changes keep both caches.
            var endpointChanged = !previousOptions.ApiEndpoint.UriEqual(options.ApiEndpoint);
            var backendChanged = previousOptions.Backend != options.Backend;
            // Updated on every notification, so the next comparison is against the latest options
            // and not the ones from construction.
            previousOptions = options;
            if (endpointChanged || backendChanged)
            {
                Reset();
            }
        }
    }
}
