using System;
using Microsoft.Extensions.Logging;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Import;

/// <summary>
/// Placing imported instances: a block instance in the document, a shell instance whose block is
/// built from its held meshes, and an instance nested inside another asset's block.
/// </summary>
internal sealed partial class RhinoImportBridge
{
    /// <summary>Places the asset's block in the document for the instance, tagged with the instance's entity id.</summary>
    private void PlaceInstance(
        RhinoImportContext importContext,
        RhinoImportReference instance,
        RhinoImportReference asset,
        Transform transform)
    {
        if (importContext.Document is null || asset.DefinitionIndex < 0)
        {
            return;
        }

        var entityId = instance.Data?.Components.EntityId ?? Guid.Empty;
        var id = importContext.Document.Objects.AddInstanceObject(
            asset.DefinitionIndex,
            transform,
            AttributesFor(importContext, instance, asset, entityId));
        if (id == Guid.Empty)
        {
            logger.LogWarning("Zalsavex import did not place block {Name}.", asset.DefinitionName);
            return;
        }

        instance.ObjectId = id;
    }

    /// <summary>
    /// The first placement of a shell asset builds its block from the meshes held so far; until
    /// a mesh arrives the placement waits in the asset's queue.
    /// </summary>
    private void PlaceShellInstance(
        RhinoImportContext importContext,
        RhinoImportReference instance,
        RhinoImportReference shellAsset,
        Transform transform)
    {
        shellAsset.HasShellInstances = true;
        EnsureShellDefinition(importContext, shellAsset);
        if (shellAsset.DefinitionIndex < 0)
        {
            shellAsset.PendingPlacements.Add((instance.Data?.Components.EntityId ?? Guid.Empty, transform));
            return;
        }

        PlaceInstance(importContext, instance, shellAsset, transform);
    }

    /// <summary>Adds an instance of the child's block to the host's block.</summary>
    private void AddNestedInstance(
        RhinoImportContext importContext,
        RhinoImportReference host,
        RhinoImportReference child,
        RhinoImportReference instance,
        Transform transform)
    {
        if (importContext.Document is null || host.DefinitionIndex < 0 || child.DefinitionId == Guid.Empty)
        {
            return;
        }

        var entityId = instance.Data?.Components.EntityId ?? Guid.Empty;
        AppendDefinitionGeometry(
            importContext.Document,
            host,
            new InstanceReferenceGeometry(child.DefinitionId, transform),
            AttributesFor(importContext, instance, child, entityId));
    }
}
