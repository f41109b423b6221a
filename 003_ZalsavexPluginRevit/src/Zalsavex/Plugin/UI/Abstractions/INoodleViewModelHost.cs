/*
 * Host hook that refreshes the remote document asynchronously and takes a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.UI.Abstractions;

public interface INoodleViewModelHost
{
  Task RefreshRemoteDocumentAsync(CancellationToken cancellationToken);
}
