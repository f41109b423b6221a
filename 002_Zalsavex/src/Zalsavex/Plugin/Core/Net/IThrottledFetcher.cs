using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Net
{
    /// <summary>
    /// Represents an entity for fetching http responses in beatified chunks based on given details of a key.
    /// </summary>
    /// <typeparam name="TKey">Type of key to specify the fetch request</typeparam>
    /// <typeparam name="TResult">Type of result for each fetched value</typeparam>
    public interface IThrottledFetcher<in TKey, TResult>
    {
        /// <summary>
        /// Starts and throttles a new task for fetching the http response.
        /// </summary>
        /// <param name="key">Key for the fetch request</param>
        /// <param name="cancellationToken">Token to propagate notification that request should be canceled</param>
        /// <returns>Task with type of <see cref="IEnumerable{TResult}"/> that represents fetching process</returns>
        Task<IEnumerable<TResult>> FetchAsync(TKey key, CancellationToken cancellationToken);
    }
}
