/*
 * Rebuilds a document's published sheets from the server-side flat scene of a sheet set asset.
 * Reconstruct first clears the caller's SheetAssets, then fetches the scene, checks for
 * plugin-side changes and validates the target asset. Sheets are restored from FlatSceneState only
 * when validation passes. Restoring pairs each asset instance with its referenced static asset and
 * keeps the pairs that carry sheet metadata. It then turns them, in instance order, into
 * SheetAsset objects with size and view geometry.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Snapshot;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Models.Sheets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Size = System.Windows.Size;

namespace Zalsavex.Plugin.Revit.Snapshot;

internal class RevitSheetsSnapshotRebuilder : SnapshotRebuilder<DocumentState> {
  public FingerprintValidationOptions FingerprintValidationOptions { get; }

  protected override DomainAssetType[] AssetTypesForExtension => StaticAssetTypes;

  public RevitSheetsSnapshotRebuilder(
    ITransport transport,
    FingerprintValidationOptions fingerprintValidationOptions,
    ILogger logger)
    : base(transport, logger) {
    FingerprintValidationOptions = fingerprintValidationOptions;
  }

  /// <summary>
  /// Takes the IDs and sheets from a DocumentState and always validates the document ID. It throws
  /// when the state has no project.
  /// </summary>
  public async Task<bool> Reconstruct(DocumentState streamingState, CancellationToken cancellationToken) {
    streamingState.ThrowIfNull(nameof(streamingState));

    var project = streamingState.Project
      ?? throw new InvalidOperationException("Project is required for sheet snapshot reconstruction.");

    return await Reconstruct(
      streamingState.DocumentId,
      project,
      streamingState.SheetSetAsset.Id,
      streamingState.SheetSetData.Sheets,
      true,
      cancellationToken);
  }

  public async Task<bool> Reconstruct(
    Guid? documentId,
    DomainProject project,
    Guid sheetSetAssetId,
    SheetAssets sheets,
    bool validateDocumentId,
    CancellationToken cancellationToken) {
    project.ThrowIfNull(nameof(project));
    // Clearing comes before the empty-ID check, so every false return leaves the collection empty,
    // including a failed validation.
    sheets.Clear();
    if (sheetSetAssetId == Guid.Empty) return false;

    try {
      logger.LogInformation("Preparing for sheet set snapshot reconstruction...");

      await FetchFlatSceneState(project, sheetSetAssetId, cancellationToken);
      await DetectZalsavexSidePluginChangesAsync(project, sheetSetAssetId, cancellationToken);

      if (ValidateTargetAsset(
        documentId,
        sheetSetAssetId,
        validateDocumentId,
        FingerprintValidationOptions,
        cancellationToken)) {
        logger.LogInformation("Reconstructing sheet set snapshot...");

        RestoreSheetsFromFlatState(sheets, FlatSceneState);
        return true;
      }

      logger.LogInformation("Target asset should be cleared.");
      return false;
    } catch (Exception ex) {
      logger.LogError(ex, "Failed to reconstruct the snapshot.");
      throw;
    }
  }

  private void RestoreSheetsFromFlatState(SheetAssets sheets, IEnumerable<DomainObject> flatSceneState) {
    var (sheetInstances, staticAssets) = GetSheetComponents(flatSceneState);
    var validSheetInstances = FilterSheetInstances(sheetInstances, staticAssets);
    if (validSheetInstances.Count == 0) return;

    CreateSheetAssets(sheets, validSheetInstances);
  }

  private static (List<DomainAssetInstance> instances, Dictionary<Guid, DomainStaticAsset> assets) GetSheetComponents(
      IEnumerable<DomainObject> flatSceneState) {
    var instances = flatSceneState.OfType<DomainAssetInstance>().ToList();
    // ToDictionary throws if two static assets share an ObjectId. That exception reaches the catch
    // in Reconstruct, where it is logged and rethrown.
    var staticAssets = flatSceneState.OfType<DomainStaticAsset>().ToDictionary(sa => sa.ObjectId, sa => sa);
    return (instances, staticAssets);
  }

  private static List<(DomainAssetInstance Instance, DomainStaticAsset Asset)> FilterSheetInstances(
      List<DomainAssetInstance> instances, Dictionary<Guid, DomainStaticAsset> staticAssets) {
    var sheetInstances = new List<(DomainAssetInstance, DomainStaticAsset)>();

    foreach (var instance in instances) {
      // Instances whose referenced asset is absent, or whose asset lacks sheet metadata, are
      // dropped without a log entry.
      if (!staticAssets.TryGetValue(instance.ReferenceAssetId, out var sheetAsset)) continue;
      if (sheetAsset.ExternalProperties?.RevitViewSheetMetadata == null) continue;

      sheetInstances.Add((instance, sheetAsset));
    }

    return sheetInstances;
  }

  private void CreateSheetAssets(
    SheetAssets sheets,
    List<(DomainAssetInstance Instance, DomainStaticAsset Asset)> sheetInstances) {
    // Sheets are added in ascending instance Order. A sheet that fails to build is skipped and
    // leaves no gap.
    foreach (var item in sheetInstances.OrderBy(i => i.Instance.Order)) {
      var sheetAsset = CreateSheetAsset(item, logger);
      if (sheetAsset != null)
        sheets.Add(sheetAsset);
    }
  }

  private static SheetAsset? CreateSheetAsset(
    (DomainAssetInstance Instance, DomainStaticAsset Asset) item,
    ILogger logger) {
    var elementId = item.Asset.ExternalProperties.RevitObjectBase.ElementId.ToElementId();
    var sheetMetadata = item.Asset.ExternalProperties.RevitViewSheetMetadata;

    // Size uses the asset's Width and Height when both are set, then the first two SizeBoardUnits
    // entries, otherwise zero. For example, Width 420 with a null Height and SizeBoardUnits [594,
    // 841] gives 594 x 841.
    var size = item.Asset.Width is { } w && item.Asset.Height is { } h ? new Size(w, h)
      : sheetMetadata.SizeBoardUnits is { Length: >= 2 } sb ? new Size(sb[0], sb[1])
      : new Size(0, 0);

    // A zero or negative dimension drops only this sheet, with a warning, rather than failing the
    // whole rebuild.
    if (size.Width <= 0 || size.Height <= 0) {
      logger.LogWarning(
        "Sheet asset {AssetId} has no size data (Width={W}, Height={H}). Comment positions cannot be resolved for this sheet.",
        item.Asset.ObjectId, size.Width, size.Height);
      return null;
    }

    // TargetOrder starts as the published Order cast to int. ModelToProjectionTransform stays null
    // when the array is missing or empty.
    var sheetAsset = new SheetAsset(item.Asset.ObjectId, size, elementId) {
      AssetInstanceId = item.Instance.ObjectId,
      PublishedOrder = item.Instance.Order,
      TargetOrder = (int)item.Instance.Order,
      ModelToProjectionTransform = sheetMetadata.ModelToProjectionTransform is { Length: > 0 } modelToProj ? modelToProj.ToTransform() : null,
      ViewDirection = sheetMetadata.ViewDirection?.ToXYZ(),
      ViewOutline = sheetMetadata.ViewOutline?.ToOutline(),
      IsPublished = true,
    };

    return sheetAsset;
  }
}
