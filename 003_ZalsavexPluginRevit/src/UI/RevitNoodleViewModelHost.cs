using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.UI;

/// <summary>
/// Revit-specific implementation of <see cref="INoodleViewModelHost"/> for remote document refresh behavior.
/// </summary>
internal sealed class RevitNoodleViewModelHost : INoodleViewModelHost
{
    private readonly DocumentStateManager documentStateManager;
    private readonly global::Zalsavex.Plugin.Core.Managers.MetadataManager metadataManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitNoodleViewModelHost"/> class.
    /// </summary>
    /// <param name="documentStateManager">The document state manager.</param>
    /// <param name="metadataManager">The metadata manager.</param>
    public RevitNoodleViewModelHost(DocumentStateManager documentStateManager, global::Zalsavex.Plugin.Core.Managers.MetadataManager metadataManager)
    {
        this.documentStateManager = documentStateManager.ThrowIfNull();
        this.metadataManager = metadataManager.ThrowIfNull();
    }

    /// <inheritdoc />
    public Task RefreshRemoteDocumentAsync(CancellationToken cancellationToken)
    {
        // With no active document there is nothing to refresh, so the call completes at once
        // without touching metadata.
        var documentState = documentStateManager.Active;
        if (documentState == null)
        {
            return Task.CompletedTask;
        }

        // Metadata is requested before comments so both assets refresh against the same project
        // and document id.
        metadataManager.Request(documentState.Project, documentState.DocumentId);
        // Geometry and sheet-set assets are checked independently; either, both or neither may be
        // published.
        if (documentState.GeometryAsset.IsPublished)
        {
            documentState.UpdateComments(sheetAsset: false);
        }

        if (documentState.SheetSetAsset.IsPublished)
        {
            documentState.UpdateComments(sheetAsset: true);
        }

        // All work above runs synchronously, so the returned task is always already complete.
        return Task.CompletedTask;
    }
}
