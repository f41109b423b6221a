/*
 * Rebuilds the in-memory list of published sheets for a Revit document from the flat scene state
 * held by the snapshot base class. The public Reconstruct entry points clear the target
 * SheetAssets, then fetch the flat state, detect changes made by the side plugin and validate the
 * target asset, in that order. Only when validation passes are sheets restored. Restoring pairs
 * each asset instance with the static asset it references, keeps pairs whose static asset carries
 * sheet metadata, orders them by instance Order, and turns each into a SheetAsset that has a
 * usable size.
 */
using System.Windows;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Snapshot;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Models.Sheets;

namespace Zalsavex.Plugin.Revit.Snapshot;

internal class RevitSheetsSnapshotRebuilder : SnapshotRebuilder<DocumentState>
{
    /// <summary>
    /// Options passed unchanged to ValidateTargetAsset on every reconstruction.
    /// </summary>
    public FingerprintValidationOptions FingerprintValidationOptions { get; }

    protected override DomainAssetType[] AssetTypesForExtension => StaticAssetTypes;

    public RevitSheetsSnapshotRebuilder(ITransport transport,
        FingerprintValidationOptions fingerprintValidationOptions,
        ILogger logger) : base(transport, logger)
    {
        FingerprintValidationOptions = fingerprintValidationOptions;
    }

    public async Task<bool> Reconstruct(DocumentState streamingState, CancellationToken cancellationToken)
    {
        // The state must not be null; its Project must also be set, or InvalidOperationException
        // is thrown before any fetch.
        streamingState.ThrowIfNull(nameof(streamingState));

        var project = streamingState.Project
            ?? throw new InvalidOperationException("Project is required for sheet snapshot reconstruction.");

        // Document id validation is always on for this overload.
        return await Reconstruct(
            streamingState.DocumentId,
            project,
            streamingState.SheetSetAsset.Id,
            streamingState.SheetSetData.Sheets,
            validateDocumentId: true,
            cancellationToken);
    }

    public async Task<bool> Reconstruct(
        Guid? documentId,
        DomainProject project,
        Guid sheetSetAssetId,
        SheetAssets sheets,
        bool validateDocumentId,
        CancellationToken cancellationToken)
    {
        project.ThrowIfNull(nameof(project));

        // The collection is cleared before the empty-id check, so a false result always leaves
        // sheets empty, even when nothing was fetched.
        sheets.Clear();

        if (sheetSetAssetId == Guid.Empty)
        {
            return false;
        }

        try
        {
            logger.LogInformation("Preparing for sheet set snapshot reconstruction...");
            await FetchFlatSceneState(project, sheetSetAssetId, cancellationToken);
            await DetectZalsavexSidePluginChangesAsync(project, sheetSetAssetId, cancellationToken);

            // A false result means the target should be cleared; sheets stays empty because
            // nothing is added on this branch.
            if (ValidateTargetAsset(
                    documentId,
                    sheetSetAssetId,
                    validateDocumentId,
                    FingerprintValidationOptions,
                    cancellationToken))
            {
                logger.LogInformation("Reconstructing sheet set snapshot...");
                // Reads FlatSceneState after both awaits above, so it reflects the fetch and
                // change detection for this sheet set.
                RestoreSheetsFromFlatState(sheets, FlatSceneState);
                return true;
            }
            else
            {
                logger.LogInformation("Target asset should be cleared.");
                return false;
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and rethrown unchanged, so callers still see the original
            // exception.
            this.logger.LogError(ex, "Failed to reconstruct the snapshot.");
            throw;
        }
    }

    private void RestoreSheetsFromFlatState(SheetAssets sheets, IEnumerable<DomainObject> flatSceneState)
    {
        var (instances, staticAssets) = GetSheetComponents(flatSceneState);

        var sheetInstances = FilterSheetInstances(instances, staticAssets);

        if (sheetInstances.Count == 0)
        {
            return;
        }

        CreateSheetAssets(sheets, sheetInstances);
    }

    private static (List<DomainAssetInstance> Instances, Dictionary<Guid, DomainStaticAsset> StaticAssets)
        GetSheetComponents(IEnumerable<DomainObject> flatSceneState)
    {
        var instances = flatSceneState.OfType<DomainAssetInstance>().ToList();
        // ToDictionary throws if two static assets share an ObjectId.
        var staticAssets = flatSceneState.OfType<DomainStaticAsset>()
            .ToDictionary(sa => sa.ObjectId, sa => sa);

        return (instances, staticAssets);
    }

    private static List<(DomainAssetInstance Instance, DomainStaticAsset StaticAsset)> FilterSheetInstances(
        List<DomainAssetInstance> instances,
        Dictionary<Guid, DomainStaticAsset> staticAssets)
    {
        var result = new List<(DomainAssetInstance, DomainStaticAsset)>();

        foreach (var instance in instances)
        {
            // Instances whose referenced static asset is not in the flat state are skipped
            // silently.
            if (!staticAssets.TryGetValue(instance.ReferenceAssetId, out var staticAsset))
            {
                continue;
            }

            // A non-null RevitViewSheetMetadata also implies ExternalProperties is non-null, which
            // the null-forgiving accesses in CreateSheetAsset rely on.
            if (staticAsset.ExternalProperties?.RevitViewSheetMetadata == null)
            {
                continue;
            }

            result.Add((instance, staticAsset));
        }

        return result;
    }

    private void CreateSheetAssets(
        SheetAssets sheets,
        List<(DomainAssetInstance Instance, DomainStaticAsset StaticAsset)> sheetInstances)
    {
        // Sheets are added in ascending instance Order; sheets without usable size are dropped
        // without leaving gaps in the list.
        foreach (var item in sheetInstances.OrderBy(i => i.Instance.Order))
        {
            var sheetAsset = CreateSheetAsset(item, this.logger);

            if (sheetAsset != null)
            {
                sheets.Add(sheetAsset);
            }
        }
    }

    private static SheetAsset? CreateSheetAsset(
        (DomainAssetInstance Instance, DomainStaticAsset StaticAsset) item,
        ILogger logger)
    {
        var elementId = item.StaticAsset.ExternalProperties!.RevitObjectBase.ElementId.ToElementId();
        var metadata = item.StaticAsset.ExternalProperties.RevitViewSheetMetadata!;

        // Width and Height on the static asset win only when both are present; otherwise the first
        // two SizeBoardUnits values are used. For example, Width 841 and Height 594 give 841x594;
        // a null Width with SizeBoardUnits [420, 297] gives 420x297; neither gives 0x0.
        var sheetSize = item.StaticAsset.Width is { } w && item.StaticAsset.Height is { } h
            ? new Size(w, h)
            : (metadata.SizeBoardUnits is { Length: >= 2 } sizeUnits
                ? new Size(sizeUnits[0], sizeUnits[1])
                : new Size(0, 0));

        // Either dimension at zero or below makes the sheet unusable, so it is logged and left
        // out.
        if (sheetSize.Width <= 0 || sheetSize.Height <= 0)
        {
            logger.LogWarning(
                "Sheet asset {AssetId} has no size data (Width={W}, Height={H}). " +
                "Comment positions cannot be resolved for this sheet.",
                item.StaticAsset.ObjectId, sheetSize.Width, sheetSize.Height);
            return null;
        }

        // PublishedOrder keeps the instance Order as is, while TargetOrder holds it cast to int;
        // an empty or null transform array yields a null ModelToProjectionTransform.
        return new SheetAsset(item.StaticAsset.ObjectId, sheetSize, elementId)
        {
            AssetInstanceId = item.Instance.ObjectId,
            PublishedOrder = item.Instance.Order,
            TargetOrder = (int)item.Instance.Order,
            ModelToProjectionTransform = metadata.ModelToProjectionTransform is { Length: > 0 }
                ? metadata.ModelToProjectionTransform.ToTransform()
                : null,
            ViewDirection = metadata.ViewDirection?.ToXYZ(),
            ViewOutline = metadata.ViewOutline?.ToOutline(),
            IsPublished = true
        };
    }
}
