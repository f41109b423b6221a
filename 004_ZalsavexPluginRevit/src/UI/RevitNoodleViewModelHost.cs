/*
 * Refreshes the active document's remote state. It requests metadata for the active project and
 * document through MetadataManager, then updates comments for each published asset. All of this is
 * started synchronously and a completed task is returned; the cancellation token is never read.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.UI;

/// <summary>
/// Revit implementation of <see cref="INoodleViewModelHost"/>.
/// </summary>
internal sealed class RevitNoodleViewModelHost(
    DocumentStateManager documentStateManager,
    MetadataManager metadataManager) : INoodleViewModelHost
{
    private readonly DocumentStateManager documentStateManager = documentStateManager.ThrowIfNull(nameof(documentStateManager));
    private readonly MetadataManager metadataManager = metadataManager.ThrowIfNull(nameof(metadataManager));

    public Task RefreshRemoteDocumentAsync(CancellationToken cancellationToken)
    {
        var ds = documentStateManager.Active;
        // With no active document, nothing is requested.
        if (ds == null)
        {
            return Task.CompletedTask;
        }

        metadataManager.Request(ds.Project, ds.DocumentId, false);

        // Geometry and sheet set assets are checked independently. The first UpdateComments
        // argument is false for geometry and true for sheets here, so both can run.
        if (ds.GeometryAsset.IsPublished)
        {
            ds.UpdateComments(false, true);
        }

        if (ds.SheetSetAsset.IsPublished)
        {
            ds.UpdateComments(true, true);
        }

        return Task.CompletedTask;
    }
}
