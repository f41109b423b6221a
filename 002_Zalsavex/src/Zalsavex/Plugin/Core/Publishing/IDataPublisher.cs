/*
 * Publishes a collection of change results asynchronously, shaped by publisher options and
 * cancellable.
 */
using Zalsavex.Plugin.Core.Conversions;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Publishing
{
    public interface IDataPublisher
    {
        Task PublishAsync(ChangeResultCollection data, DataPublisherOptions options, CancellationToken cancellationToken);
    }
}
