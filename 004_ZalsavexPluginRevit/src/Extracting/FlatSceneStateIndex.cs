using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Extensions;

namespace Zalsavex.Plugin.Revit.Extracting;

/// <summary>
/// Represents an indexed view of a flat scene state for efficient lookup and manipulation.
/// Also constitutes the state of the hierarchical structure of models loaded (including nested links).
/// Contains the original data and allows mapping relevant entities in the scene with the corresponding Revit element IDs.
/// </summary>
public class FlatSceneStateIndex : IDataNode
{
    /// <summary>An empty instance; primarily used for dummy initializations.</summary>
    public static readonly FlatSceneStateIndex Empty = new();

    /// <summary>Constructs an index with an empty top-level model and no parent.</summary>
    private FlatSceneStateIndex()
    {
        // Every index has a top-level asset, so the derived properties below never need a null
        // check on it.
        TopLevelAsset = new DomainThreeDModelDynamicAsset();
    }

    /// <summary>Constructs an index with a top-level model, no parent.</summary>
    public FlatSceneStateIndex(DomainThreeDModelDynamicAsset topLevelAsset) : this(topLevelAsset, null)
    {
    }

    /// <summary>Constructs an index with a top-level model and a parent.</summary>
    public FlatSceneStateIndex(DomainThreeDModelDynamicAsset topLevelAsset, FlatSceneStateIndex? parent)
    {
        TopLevelAsset = topLevelAsset;
        Parent = parent;
    }

    /// <summary>Constructs from an existing flat scene state with a top-level model.</summary>
    public FlatSceneStateIndex(DomainThreeDModelDynamicAsset topLevelAsset, IReadOnlyDictionary<Guid, FlatSceneStateIndex> linkedModels)
        : this(topLevelAsset)
    {
        foreach (var kvp in linkedModels)
        {
            // Later keys overwrite earlier ones, so a duplicate version ID keeps the last index
            // given.
            LinkedModels[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>The top-level asset of the current flat-scene-state.</summary>
    public DomainThreeDModelDynamicAsset TopLevelAsset { get; }

    /// <summary>Linked models keyed by version ID.</summary>
    public Dictionary<Guid, FlatSceneStateIndex> LinkedModels { get; } = [];

    /// <summary>Revit link instances keyed by element ID.</summary>
    public Dictionary<ElementId, FlatSceneStateIndex> Links { get; } = [];

    /// <summary>CAD link instances keyed by element ID.</summary>
    public Dictionary<ElementId, FlatSceneStateIndex> CADLinks { get; } = [];

    /// <summary>Revit symbol instances keyed by element ID.</summary>
    public Dictionary<ElementId, FlatSceneStateIndex> Symbols { get; } = [];

    /// <summary>Element types keyed by element ID.</summary>
    public Dictionary<ElementId, ZalsavexDataNode> ElementTypes { get; } = [];

    /// <summary>Simple element objects keyed by element ID.</summary>
    public Dictionary<ElementId, ZalsavexDataNode> Objects { get; } = [];

    /// <summary>List of geometry objects.</summary>
    public List<ZalsavexDataNode> GeometryObjects { get; } = [];

    /// <summary>Components keyed by element ID.</summary>
    public Dictionary<ElementId, ZalsavexDataNode> Components { get; } = [];

    /// <summary>The version GUID of the top-level asset's Revit representation.</summary>
    public Guid VersionGuid => TopLevelAsset.ExternalProperties?.RevitObjectBase?.Version ?? Guid.Empty;

    /// <summary>The top-level asset of the current flat-scene-state as a <see cref="DomainObject"/>.</summary>
    public DomainObject DomainObject => TopLevelAsset;

    /// <summary>The Zalsavex ObjectId of the root.</summary>
    public Guid? ZalsavexObjectId => TopLevelAsset.ObjectId;

    /// <summary>Always null for a scene-state index.</summary>
    public bool? IsCropped => null;

    /// <summary>The parent scene-state index, if any.</summary>
    public FlatSceneStateIndex? Parent { get; }

    /// <summary>Gets the geometry symbol ID for the top-level Zalsavex asset of this flat-scene-state.</summary>
    public ElementId GeometrySymbolId => TopLevelAsset.ExternalProperties?.RevitSymbolMetadata?.GeometrySymbolId.ToElementId() ?? ElementId.InvalidElementId;

    /// <returns>Whether this scene state contains no references to other objects.</returns>
    public bool IsHeaderOnly => TopLevelAsset.ContainedReferenceIds is null || TopLevelAsset.ContainedReferenceIds.Count == 0;

    /// <returns>Whether this scene state contains zero data.</returns>
    public bool IsContentless => IsHeaderOnly && Objects.Count == 0 && GeometryObjects.Count == 0 && Symbols.Count == 0 && ElementTypes.Count == 0 && Links.Count == 0 && CADLinks.Count == 0 && Components.Count == 0;

    /// <summary>Enumerates the Zalsavex object IDs and Revit element IDs of the objects and element types in this state.</summary>
    public IEnumerable<(Guid id, string revitId)> GetObjectsToDeleteForClear()
    {
        foreach (var item in Objects.Values.Concat(ElementTypes.Values))
        {
            if (item.DomainObject is null)
            {
                continue;
            }
            // The long element ID becomes its decimal text; missing metadata gives an empty string
            // and the entry is skipped.
            var revitId = item.DomainObject.ExternalProperties?.RevitObjectBase?.ElementId.ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(revitId))
            {
                continue;
            }
            yield return (item.DomainObject.ObjectId, revitId);
        }
    }
}
