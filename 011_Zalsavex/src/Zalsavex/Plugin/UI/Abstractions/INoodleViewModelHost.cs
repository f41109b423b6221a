/*
 * Host contract with a single cancellable asynchronous refresh of the remote document.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.UI.Abstractions
{
    public interface INoodleViewModelHost
    {
        Task RefreshRemoteDocumentAsync(CancellationToken cancellationToken);
    }
}
