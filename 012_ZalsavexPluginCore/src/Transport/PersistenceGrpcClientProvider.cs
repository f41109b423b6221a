/*
 * GetReadClient and GetWriteClient each re-resolve their endpoint from CorePluginOptions on every
 * call. Each reuses its cached client while UriEqual matches the last address. Otherwise it
 * disposes that side's channel and builds a new channel and client through GrpcChannelFactory.
 * Read and write each keep their own three fields, and all six are touched only under one lock.
 * Reset and Dispose both clear both sides the same way, so the next getter call starts from an
 * empty cache.
 */
using System;
using Grpc.Net.Client;
using Microsoft.Extensions.Options;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Options;

namespace Zalsavex.Plugin.Core.Transport
{
    /// <summary>
    /// Owns a single shared <see cref="GrpcChannel"/> + <see cref="PersistenceClient"/> pair per scope
    /// (read or write), rebuilding when the resolved endpoint changes.
    /// </summary>
    public sealed class PersistenceGrpcClientProvider : IDisposable
    {
        private readonly IServiceProvider serviceProvider;
        private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;

        private GrpcChannel? readChannel;
        private Zalsavex.Api.V1.Persistence.PersistenceClient? readClient;
        private string? lastReadAddress;

        private GrpcChannel? writeChannel;
        private Zalsavex.Api.V1.Persistence.PersistenceClient? writeClient;
        private string? lastWriteAddress;

        /// <summary>
        /// One lock covers both the read cache and the write cache, so rebuilding one side blocks
        /// callers of the other while the channel is created.
        /// </summary>
        private readonly object gate = new object();

        public PersistenceGrpcClientProvider(
            IServiceProvider serviceProvider,
            IOptionsMonitor<CorePluginOptions> optionsMonitor)
        {
            this.serviceProvider = serviceProvider.ThrowIfNull(nameof(serviceProvider));
            this.optionsMonitor = optionsMonitor.ThrowIfNull(nameof(optionsMonitor));
        }

        public void Dispose()
        {
            lock (gate)
            {
                DisposeChannels();
            }
        }

        /// <summary>
        /// Drops both cached channels (if any) so the next call to <see cref="GetReadClient"/> or
        /// <see cref="GetWriteClient"/> rebuilds them from the currently-resolved endpoints.
        /// </summary>
        public void Reset()
        {
            lock (gate)
            {
                DisposeChannels();
            }
        }

        public Zalsavex.Api.V1.Persistence.PersistenceClient GetReadClient()
        {
            // The address is resolved before the lock is taken, so a missing endpoint throws here
            // and leaves any cached client and channel untouched.
            string readAddress = ResolveReadAddress(optionsMonitor.CurrentValue);
            lock (gate)
            {
                // All three conditions must hold for reuse. After DisposeReadChannel the address
                // is null, so a reset or a failed rebuild always forces a new channel.
                if (readClient != null && lastReadAddress != null && lastReadAddress.UriEqual(readAddress))
                {
                    return readClient;
                }

                // The old channel is disposed before its replacement exists. If Create or
                // CreatePersistenceClient then throws, the fields stay null and the next call
                // tries again.
                DisposeReadChannel();

                readChannel = GrpcChannelFactory.Create(serviceProvider, readAddress);
                readClient = GrpcChannelFactory.CreatePersistenceClient(readChannel);
                // The address is recorded last, only after both the channel and the client exist,
                // so a recorded address always has a matching client behind it.
                lastReadAddress = readAddress;

                return readClient;
            }
        }

        public Zalsavex.Api.V1.Persistence.PersistenceClient GetWriteClient()
        {
            // Same flow as GetReadClient, but with its own fields and endpoint, so a change to
            // GrpcWriteEndpoint alone rebuilds only the write channel.
            string writeAddress = ResolveWriteAddress(optionsMonitor.CurrentValue);
            lock (gate)
            {
                if (writeClient != null && lastWriteAddress != null && lastWriteAddress.UriEqual(writeAddress))
                {
                    return writeClient;
                }

                DisposeWriteChannel();

                writeChannel = GrpcChannelFactory.Create(serviceProvider, writeAddress);
                writeClient = GrpcChannelFactory.CreatePersistenceClient(writeChannel);
                lastWriteAddress = writeAddress;

                return writeClient;
            }
        }

        private static string ResolveReadAddress(CorePluginOptions options)
        {
            // Null and empty both fail this check. A whitespace-only endpoint passes it and
            // reaches channel creation.
            if (string.IsNullOrEmpty(options.GrpcEndpoint))
            {
                throw new System.InvalidOperationException(
                    "GrpcEndpoint is required for Zalsavex 2.0 gRPC reads.");
            }

            return options.GrpcEndpoint;
        }

        private static string ResolveWriteAddress(CorePluginOptions options)
        {
            if (string.IsNullOrEmpty(options.GrpcWriteEndpoint))
            {
                throw new System.InvalidOperationException(
                    "GrpcWriteEndpoint is required for Zalsavex 2.0 gRPC writes.");
            }

            return options.GrpcWriteEndpoint;
        }

        private void DisposeChannels()
        {
            DisposeReadChannel();
            DisposeWriteChannel();
        }

        private void DisposeReadChannel()
        {
            // The client and address are cleared together with the channel, so the reuse check in
            // the getters never sees an address without its client.
            readClient = null;
            lastReadAddress = null;
            readChannel?.Dispose();
            readChannel = null;
        }

        private void DisposeWriteChannel()
        {
            writeClient = null;
            lastWriteAddress = null;
            writeChannel?.Dispose();
            writeChannel = null;
        }
    }
}
