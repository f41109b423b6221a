/*
 * Fetches the flat scene state for a single model asset, with 3D model asset types as the
 * extension set. Unlike the sheet rebuilder, it performs no change detection, validation or sheet
 * restoring.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Snapshot;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Snapshot;

internal sealed class Zalsavex2SheetSnapshotRebuilder : SnapshotRebuilder<DocumentState>
{
    protected override DomainAssetType[] AssetTypesForExtension => ThreeDModelAssetTypes;

    public Zalsavex2SheetSnapshotRebuilder(
        ITransport transport,
        ILogger logger)
        : base(transport, logger)
    {
    }

    public async Task<bool> Reconstruct(DomainProject project,
        Guid modelId,
        CancellationToken cancellationToken)
    {
        project.ThrowIfNull(nameof(project));

        // An empty model id skips the fetch and reports false; any other id reports true once the
        // fetch completes.
        if (modelId == Guid.Empty)
        {
            return false;
        }

        await FetchFlatSceneState(project, modelId, cancellationToken);
        return true;
    }
}
