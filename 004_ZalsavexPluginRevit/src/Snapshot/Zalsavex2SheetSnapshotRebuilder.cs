/*
 * Loads the flat scene of a Zalsavex2 model into the base rebuilder's state, using the 3D model
 * asset types. Reconstruct returns false without fetching when the model ID is empty. Otherwise it
 * returns true after the fetch, and any fetch error propagates uncaught.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Snapshot;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Revit.Snapshot;

internal sealed class Zalsavex2SheetSnapshotRebuilder : SnapshotRebuilder<DocumentState> {
  protected override DomainAssetType[] AssetTypesForExtension => ThreeDModelAssetTypes;

  public Zalsavex2SheetSnapshotRebuilder(ITransport transport, ILogger logger) : base(transport, logger) {
  }

  public async Task<bool> Reconstruct(
    DomainProject project,
    Guid modelId,
    CancellationToken cancellationToken) {
    project.ThrowIfNull(nameof(project));
    if (modelId == Guid.Empty) return false;

    await FetchFlatSceneState(project, modelId, cancellationToken);
    return true;
  }
}
