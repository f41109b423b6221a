/*
 * Streams a model's entities from the persistence read client over a server-streaming gRPC query,
 * yielding each non-null entity as it arrives. Read failures not caused by cancellation are logged
 * with the key and rethrown. The request is built from the key, and a version of zero leaves the
 * as-of field unset.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Zalsavex.Api.V1;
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

	public async IAsyncEnumerable<Entity> Load(
		ModelKey key,
		[EnumeratorCancellation] CancellationToken cancellationToken)
	{
		using var measurement = new TimeMeasurement("Load model", logger, null, true);

		using var call = grpcClientProvider
			.GetReadClient()
			.Query(CreateRequest(key), cancellationToken: cancellationToken);

		var responses = call.ResponseStream
			.ReadAllAsync(cancellationToken)
			.GetAsyncEnumerator(cancellationToken);

		try
		{
			while (true)
			{
				bool response;

				try
				{
					response = await responses.MoveNextAsync().ConfigureAwait(false);
				}
				catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
				{
					logger.LogError(ex, "Failed to load model {ModelKey}.", key);
					throw;
				}

				if (!response)
				{
					break;
				}

				// Responses without an entity are skipped rather than ending the stream.
				if (responses.Current.Entity is null)
				{
					continue;
				}

				yield return responses.Current.Entity;
			}
		}
		finally
		{
			// Runs whether the consumer finishes, breaks early, or the read throws.
			await responses.DisposeAsync().ConfigureAwait(false);
		}
	}

	private static QueryRequest CreateRequest(ModelKey key)
	{
		var request = new QueryRequest { ModelId = key.ModelId.ToByteString() };

		// Zero leaves AsOfChangesetVersion unset; any other value, for example 5, is copied into
		// it.
		if (key.Version != 0)
		{
			request.AsOfChangesetVersion = key.Version;
		}

		return request;
	}
}
