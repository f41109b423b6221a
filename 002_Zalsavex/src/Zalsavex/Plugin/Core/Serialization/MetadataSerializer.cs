/*
 * Converts a StreamingState to and from Base64 text through CacheFormatter, using a cache version
 * chosen by the caller. Write logs any failure and rethrows it. TryRead instead returns false,
 * after resetting the state's metadata while keeping its project and organization ids.
 */
using Almetia.CacheFormat.WriteOrReadHandlers;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using Zalsavex.Plugin.Core.Streaming;

namespace Zalsavex.Plugin.Core.Serialization
{
	public class MetadataSerializer
	{
		private readonly ILogger logger;

		public MetadataSerializer(ILogger logger)
		{
			ValidationExtensions.ThrowIfNull(logger, "logger");
			this.logger = logger;
		}

		public string Write(StreamingState state, int cacheVersion)
		{
			ValidationExtensions.ThrowIfNull(state, "state");

			try
			{
				using MemoryStream ms = new();
				CacheFormatter.Serialize(ms, state, cacheVersion);
				// Base64 turns the binary cache format into a string.
				return Convert.ToBase64String(ms.ToArray());
			}
			catch (Exception ex)
			{
				logger.LogCritical(ex, "Failed to serialize metadata.");
				throw;
			}
		}

		public bool TryRead(StreamingState state, string base64String, DeserializationArguments deserializationArguments, int latestCacheVersion)
		{
			ValidationExtensions.ThrowIfNull(state, "state");
			ValidationExtensions.ThrowIfNullOrEmpty(base64String, "base64String");
			ValidationExtensions.ThrowIfNull(deserializationArguments, "deserializationArguments");

			// These ids are saved before deserializing, because a failed read may already have
			// overwritten part of the state.
			var projectId = state.ProjectId;
			var organizationId = state.OrganizationId;

			try
			{
				using var ms = new MemoryStream(Convert.FromBase64String(base64String));
				CacheFormatter.Deserialize(ms, state, deserializationArguments, latestCacheVersion);
				return true;
			}
			catch (Exception ex)
			{
				logger.LogCritical(ex, "Failed to deserialize metadata. Restoring project id {ProjectId}, organization id {OrganizationId}", projectId, organizationId);
				// The metadata is reset first and the two ids are put back afterwards. This leaves
				// a clean state that still points at the same project.
				state.ResetMetadata();
				state.OrganizationId = organizationId;
				state.ProjectId = projectId;
				return false;
			}
		}
	}
}
