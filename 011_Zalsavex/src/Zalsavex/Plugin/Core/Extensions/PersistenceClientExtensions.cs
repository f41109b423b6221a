using System.Runtime.CompilerServices;
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Api.V1.Persistence;

namespace Zalsavex.Plugin.Core.Extensions;

/// <summary>
/// Provides extension methods for <see cref="PersistenceClient"/>.
/// </summary>
public static class PersistenceClientExtensions
{
  /// <summary>
  /// Gets a list of models in a project using the <see cref="PersistenceClient"/>.
  /// </summary>
  /// <param name="client">The <see cref="PersistenceClient"/> instance.</param>
  /// <param name="projectId">The ID of the project.</param>
  /// <param name="cancellationToken">The <see cref="CancellationToken"/> to cancel the request.</param>
  /// <returns>An asynchronous sequence of response pages.</returns>
  public static async IAsyncEnumerable<ListModelsResponse>
    ListModelsPagesAsync(
      this PersistenceClient client,
      ByteString projectId,
      [EnumeratorCancellation] CancellationToken cancellationToken)
  {
    // The first request goes out without a page token. Each later one carries the token from the
    // previous response.
    string? nextPageToken = null;

    do
    {
      var request = new ListModelsRequest
      {
        ProjectId = projectId
      };

      if (nextPageToken != null)
      {
        request.PageToken = nextPageToken;
      }

      var response = await client.ListModelsAsync(
        request,
        null,
        null,
        cancellationToken);

      // Each page is yielded before the next is requested, so a consumer that stops early sends no
      // further calls.
      yield return response;

      // Both null and empty tokens end the loop, so a project with no models still yields one,
      // possibly empty, page.
      nextPageToken = string.IsNullOrEmpty(response.NextPageToken)
        ? null
        : response.NextPageToken;
    }
    while (!string.IsNullOrEmpty(nextPageToken));
  }
}
