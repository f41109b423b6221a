using Zalsavex.Api.V1;
using static Zalsavex.Api.V1.Persistence;
using Google.Protobuf;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Zalsavex.Plugin.Core.Extensions;

public static class PersistenceClientExtensions
{
    /// <summary>
    /// Retrieves model definitions for a project on demand
    /// </summary>
    /// <param name="cancellationToken">A cancellation token of your choice. Can be CancellationToken.None to not allow cancelling at all.</param>
    public static async IAsyncEnumerable<ListModelsResponse> ListModelsPagesAsync(this PersistenceClient client, ByteString projectId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        string? pageToken = null;

        do
        {
            var request = new ListModelsRequest { ProjectId = projectId };

            if (pageToken is not null)
            {
                request.PageToken = pageToken;
            }

            var response = await client.ListModelsAsync(request, cancellationToken: cancellationToken);

            yield return response;

            // An empty or null NextPageToken ends paging; the first request never sends a token.
            pageToken = string.IsNullOrEmpty(response.NextPageToken) ? null : response.NextPageToken;
        } while (pageToken is not null);
    }
}
