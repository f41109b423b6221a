/*
 * Streams the entities of one model from a persistence gRPC read client's Query call, handing each
 * response's entity to the caller as it arrives. The request carries the model id and, for a
 * nonzero key version, an as-of changeset version. The gRPC call, its response enumerator and a
 * timing measurement stay open for the whole enumeration and are disposed when it ends. Read
 * failures are logged with the model key and rethrown, except once cancellation has been
 * requested.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Almetia.Core;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Zalsavex.Api.V1;
using static Zalsavex.Api.V1.Persistence;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Import;

public sealed class ModelLoader : IModelLoader
{
    private readonly PersistenceGrpcClientProvider grpcClientProvider;
    private readonly ILogger<ModelLoader> logger;

    public ModelLoader(PersistenceGrpcClientProvider grpcClientProvider, ILogger<ModelLoader> logger)
    {
        this.grpcClientProvider = grpcClientProvider.ThrowIfNull();
        this.logger = logger.ThrowIfNull();
    }

    /// <summary>
    /// The body is lazy: nothing is sent until the caller first iterates, and the timing covers the
    /// entire stream rather than just the call setup.
    /// </summary>
    public async IAsyncEnumerable<Entity> Load(ModelKey key, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var timeMeasurement = new TimeMeasurement("Load model", logger);

        var grpcClient = grpcClientProvider.GetReadClient();
        using var call = grpcClient.Query(CreateRequest(key), cancellationToken: cancellationToken);
        var enumerator = call.ResponseStream.ReadAllAsync(cancellationToken)
            .GetAsyncEnumerator(cancellationToken);

        try
        {
            while (true)
            {
                bool moveNextResult;
                // MoveNextAsync gets its own try because C# does not allow yield return inside a
                // try that has a catch; the filter skips logging when the failure follows a
                // requested cancellation.
                try
                {
                    moveNextResult = await enumerator.MoveNextAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    logger.LogError(ex, "Failed to load model {ModelKey}.", key);
                    throw;
                }

                if (!moveNextResult)
                    break;

                var entity = enumerator.Current.Entity;
                // Responses without an entity are skipped instead of ending the stream.
                if (entity is null)
                    continue;

                yield return entity;
            }
        }
        finally
        {
            // Runs even when the consumer stops iterating early, so the response stream is always
            // released before the call is disposed.
            await enumerator.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static QueryRequest CreateRequest(ModelKey key)
    {
        var request = new QueryRequest { ModelId = key.ModelId.ToByteString() };
        
        // With a version of 0, AsOfChangesetVersion stays unset and only the model id is sent.
        if (key.Version != 0)
            request.AsOfChangesetVersion = key.Version;

        return request;
    }
}
