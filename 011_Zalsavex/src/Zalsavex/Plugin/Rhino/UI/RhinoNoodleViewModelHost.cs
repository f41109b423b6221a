/*
 * Refreshes the remote state for the current streaming project: it requests metadata when the
 * project is connected and a document id exists, and it updates comments when the project is
 * connected. The returned task is already complete, and the cancellation token is not checked.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.UI.Abstractions;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Rhino.UI;

internal sealed class RhinoNoodleViewModelHost(MetadataManager metadataManager) : INoodleViewModelHost
{
    private readonly MetadataManager metadataManager = metadataManager.ThrowIfNull(
        nameof(metadataManager)
    );

    public Task RefreshRemoteDocumentAsync(CancellationToken cancellationToken)
    {
        RhinoStreamingState streamingState = PluginFacade.StreamingState;
        if (
            streamingState.Project is not null
            && !streamingState.Project.IsDisconnected()
            && streamingState.DocumentId is not null
        )
        {
            // Needs both a connected project and a DocumentId; comments below need only the
            // connected project.
            metadataManager.Request(
                streamingState.Project,
                streamingState.DocumentId.Value,
                false
            );
        }

        if (streamingState.Project is not null && !streamingState.Project.IsDisconnected())
        {
            streamingState.UpdateComments(true);
        }

        return Task.CompletedTask;
    }
}
