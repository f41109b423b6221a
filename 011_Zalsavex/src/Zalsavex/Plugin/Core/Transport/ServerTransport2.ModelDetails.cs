/*
 * Fetches a model's detail record over a server-streaming gRPC call: GetModelDetails sends a
 * request holding one model id and then drains the whole response stream.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Base;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Mappers;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Transport.Metadata;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Transport.V2.Domain;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Resources.Localization;

namespace Zalsavex.Plugin.Core.Transport;

public sealed partial class ServerTransport2 : ITransport
{
    private static async Task<ModelDetailResponse> GetModelDetails(Guid modelId, Persistence.PersistenceClient client, CallOptions callOptions = default, CancellationToken cancellationToken = default)
    {
        var request = new ModelDetailRequest();
        // The Guid goes on the wire as big-endian bytes in a ByteString, the same form that
        // ComponentsParser.ParseGuid reads back with FromBigEndianBytes.
        request.ModelIds.Add(Google.Protobuf.ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(modelId)));

        using var call = client.ModelDetail(request, callOptions);
        ModelDetailResponse? result = null;

        // Each streamed message replaces the previous one, so the last one received is returned,
        // or null if the stream ends with none. The token ends the read loop, and the using
        // declaration disposes the call on every exit path.
        await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
        {
            result = response;
        }

        return result;
    }
}
