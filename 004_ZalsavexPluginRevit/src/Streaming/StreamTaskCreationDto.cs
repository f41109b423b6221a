using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Resources;
using System;

namespace Zalsavex.Plugin.Revit.Streaming;

internal class StreamTaskCreationInfo {
  public bool ShouldCreateAsset { get; set; }
  public bool ShouldCreateDocumentId { get; set; }
  public string DocumentAssetName { get; set; } = UIStrings.Untitled;
  public Guid DocumentAssetId { get; set; }
  public Guid DocumentId { get; set; }
  public bool IsOverwrite { get; set; }

  /// <summary>
  /// Assumes the document ID was already assigned; the null-forgiving Value throws if it is absent.
  /// </summary>
  public static StreamTaskCreationInfo CreateForGeometryDelta(DocumentState state, bool isZalsavex2)
    => new() {
      DocumentAssetName = state.GeometryAsset.Name,
      DocumentAssetId = PersistenceModelIdHelper.ForModelAsset(state.GeometryAsset.Id, isZalsavex2),
      DocumentId = state.DocumentId!.Value
    };

  public static StreamTaskCreationInfo CreateForModel(DocumentState state, bool isZalsavex2) {
    // With Zalsavex2 the document ID is derived from the document path and project, so it stays
    // stable across publishes; without a project it falls back to an empty project GUID.
    var newDocumentGuidByPath = isZalsavex2
      ? state.Document.GetStableDocumentGuidByPath(state.Project?.ProjectGuid ?? Guid.Empty)
      : Guid.Empty;
    var geometryMissing = state.GeometryAsset.Id == Guid.Empty;
    // With Zalsavex2 a stored ID that differs from the path-derived one counts as missing, so
    // moving or renaming the file triggers a new document ID.
    var documentIdMissing = isZalsavex2
      ? state.DocumentId.GetValueOrDefault() != newDocumentGuidByPath
      : !state.DocumentId.HasValue || state.DocumentId.Value == Guid.Empty;

    var creationInfo = new StreamTaskCreationInfo {
      ShouldCreateAsset = geometryMissing,
      ShouldCreateDocumentId = documentIdMissing,
      DocumentAssetName = GetPublishAssetName(state.GeometryAsset.Name),
      DocumentAssetId = PersistenceModelIdHelper.ForModelAsset(state.GeometryAsset.Id, isZalsavex2),
    };

    // With Zalsavex2 the path-derived ID always wins, even when it equals the stored one; otherwise
    // a fresh GUID is made only when the stored ID is null or empty.
    creationInfo.DocumentId = isZalsavex2
      ? newDocumentGuidByPath
      : documentIdMissing ? Guid.NewGuid() : state.DocumentId!.Value;
    return creationInfo;
  }

  /// <summary>
  /// Same rules as the non-Zalsavex2 branch of CreateForModel, but from loose values instead of a
  /// DocumentState.
  /// </summary>
  public static StreamTaskCreationInfo CreateForGeometry(
    Guid? documentId,
    Guid assetId,
    string? assetName,
    bool isZalsavex2) {
    var geometryMissing = assetId == Guid.Empty;
    var documentIdMissing = !documentId.HasValue || documentId.Value == Guid.Empty;

    var creationInfo = new StreamTaskCreationInfo {
      ShouldCreateAsset = geometryMissing,
      ShouldCreateDocumentId = documentIdMissing,
      DocumentAssetName = GetPublishAssetName(assetName),
      DocumentAssetId = PersistenceModelIdHelper.ForModelAsset(assetId, isZalsavex2),
      DocumentId = documentIdMissing ? Guid.NewGuid() : documentId!.Value
    };

    return creationInfo;
  }

  public static StreamTaskCreationInfo CreateForSheetSet(
    Guid? documentId,
    Guid sheetSetAssetId,
    string? sheetSetAssetName,
    bool isZalsavex2) {
    var sheetSetMissing = sheetSetAssetId == Guid.Empty;
    var documentIdMissing = !documentId.HasValue || documentId.Value == Guid.Empty;

    var creationInfo = new StreamTaskCreationInfo {
      ShouldCreateAsset = sheetSetMissing,
      ShouldCreateDocumentId = documentIdMissing,
      DocumentAssetName = GetPublishAssetName(sheetSetAssetName),
      DocumentAssetId = PersistenceModelIdHelper.ForModelAsset(sheetSetAssetId, isZalsavex2),
      DocumentId = documentIdMissing ? Guid.NewGuid() : documentId!.Value
    };

    return creationInfo;
  }

  /// <summary>
  /// Throws on a null or whitespace name, so every create path except CreateForGeometryDelta needs
  /// a real asset name.
  /// </summary>
  private static string GetPublishAssetName(string? name)
    => name.ThrowIfNullOrWhiteSpace(nameof(name)).Trim();
}

internal class StreamTaskCreationResult {
  public RevitMainDocumentNode? DocumentNode { get; }
  public IStreamTask? StreamTask { get; }
  public StreamTaskCreationInfo CreationContext { get; }

  public StreamTaskCreationResult(IStreamTask? streamTask, RevitMainDocumentNode? documentState, StreamTaskCreationInfo creationContext) {
    StreamTask = streamTask;
    DocumentNode = documentState;
    CreationContext = creationContext;
  }
}
