using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Snapshot;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Revit.Snapshot;

internal class RevitModelSnapshotRebuilder : SnapshotRebuilder<DocumentState> {
  protected override DomainAssetType[] AssetTypesForExtension => ThreeDModelAssetTypes;

  public RevitModelSnapshotRebuilder(ITransport transport, ILogger logger) : base(transport, logger) {
  }

  /// <summary>
  /// Loads the published 3D model scene: root geometry asset plus optional linked models.
  /// </summary>
  public async Task<bool> Reconstruct(
    DomainProject project,
    Guid geometryAssetId,
    bool isZalsavex2,
    CancellationToken cancellationToken,
    IReadOnlyCollection<Guid>? linkedModelIds = null) {
    project.ThrowIfNull(nameof(project));
    // Linked models are considered only for Zalsavex2; otherwise any passed IDs are ignored.
    var linkedIds = isZalsavex2 ? linkedModelIds ?? Array.Empty<Guid>() : Array.Empty<Guid>();
    // With Zalsavex2, linked models alone are enough to proceed even when the root geometry ID is
    // empty.
    if (geometryAssetId == Guid.Empty && linkedIds.Count == 0) return false;

    try {
      logger.LogInformation("Preparing for geometry snapshot reconstruction...");

      await FetchFlatSceneState(project, geometryAssetId, linkedIds, cancellationToken);

      // The non-Zalsavex2 path extends the scene with assets, while Zalsavex2 instead checks for
      // changes made on the plugin side; never both.
      if (!isZalsavex2) {
        await ExtendFlatSceneStateWithAssetsAsync(
          project,
          geometryAssetId,
          cancellationToken);
      } else {
        await DetectZalsavexSidePluginChangesAsync(project, geometryAssetId, cancellationToken);
      }

      return true;
    } catch (Exception ex) {
      logger.LogError(ex, "Failed to reconstruct the geometry snapshot.");
      throw;
    }
  }
}
