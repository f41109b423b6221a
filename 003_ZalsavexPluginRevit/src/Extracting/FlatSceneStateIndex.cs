using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Extracting
{
    /// <summary>
    /// A flat index of objects in the scene
    /// </summary>
    public class FlatSceneStateIndex : IDataNode
    {
        /// <summary>
        /// Represents an empty scene state index
        /// </summary>
        public static readonly FlatSceneStateIndex Empty = new FlatSceneStateIndex();

        /// <summary>
        /// Only used for the shared Empty instance; it gets a fresh asset so TopLevelAsset is never
        /// null and the derived properties such as VersionGuid can read it without a null check.
        /// </summary>
        private FlatSceneStateIndex()
        {
            // The new asset has no ContainedReferenceIds, so Empty reports IsHeaderOnly and
            // IsContentless as true.
            TopLevelAsset = new DomainThreeDModelDynamicAsset();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FlatSceneStateIndex"/> class
        /// </summary>
        public FlatSceneStateIndex(DomainThreeDModelDynamicAsset topLevelAsset) : this(topLevelAsset, (FlatSceneStateIndex)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FlatSceneStateIndex"/> class
        /// </summary>
        public FlatSceneStateIndex(DomainThreeDModelDynamicAsset topLevelAsset, FlatSceneStateIndex parent)
        {
            // The asset is stored as given with no null check; every derived property dereferences
            // it, so a null here fails on first read rather than at construction.
            TopLevelAsset = topLevelAsset;
            // Parent stays null for top-level models, including those built through the
            // single-argument constructor.
            Parent = parent;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FlatSceneStateIndex"/> class
        /// </summary>
        public FlatSceneStateIndex(DomainThreeDModelDynamicAsset topLevelAsset, IReadOnlyDictionary<Guid, FlatSceneStateIndex> linkedModels)
            : this(topLevelAsset)
        {
            // Entries are copied into this index's own dictionary, so later changes to the
            // caller's dictionary are not seen; linkedModels must not be null or this throws.
            foreach (var linkedModel in linkedModels)
            {
                LinkedModels[linkedModel.Key] = linkedModel.Value;
            }
        }

        /// <summary>
        /// Get the top level asset for the model
        /// </summary>
        public DomainThreeDModelDynamicAsset TopLevelAsset { get; }

        /// <summary>
        /// Dictionary containing linked models (from RevitLink instances)
        /// </summary>
        public Dictionary<Guid, FlatSceneStateIndex> LinkedModels { get; } = new Dictionary<Guid, FlatSceneStateIndex>();

        /// <summary>
        /// Dictionary containing links in the scene state
        /// </summary>
        public Dictionary<ElementId, FlatSceneStateIndex> Links { get; } = new Dictionary<ElementId, FlatSceneStateIndex>();

        /// <summary>
        /// Dictionary containing cad links in the scene state
        /// </summary>
        public Dictionary<ElementId, FlatSceneStateIndex> CADLinks { get; } = new Dictionary<ElementId, FlatSceneStateIndex>();

        /// <summary>
        /// Dictionary containing symbols in the scene state
        /// </summary>
        public Dictionary<ElementId, FlatSceneStateIndex> Symbols { get; } = new Dictionary<ElementId, FlatSceneStateIndex>();

        /// <summary>
        /// Dictionary containing element types in the scene state
        /// </summary>
        public Dictionary<ElementId, ZalsavexDataNode> ElementTypes { get; } = new Dictionary<ElementId, ZalsavexDataNode>();

        /// <summary>
        /// Dictionary containing objects in the scene state
        /// </summary>
        public Dictionary<ElementId, ZalsavexDataNode> Objects { get; } = new Dictionary<ElementId, ZalsavexDataNode>();

        /// <summary>
        /// List containing objects with geometry
        /// </summary>
        public List<ZalsavexDataNode> GeometryObjects { get; } = new List<ZalsavexDataNode>();

        /// <summary>
        /// Gets the components that are a part of this asset. (The symbol element Id does not have to be unique.)
        /// Key is the ElementId of the component instance, value is the symbol child.
        /// </summary>
        public Dictionary<ElementId, ZalsavexDataNode> Components { get; } = new Dictionary<ElementId, ZalsavexDataNode>();

        /// <summary>
        /// Gets an iterator of all the object and element type Ids to the ChangesetId that should be cleared for this category in this file
        /// </summary>
        public IEnumerable<(Guid objectId, string databaseId)> GetObjectsToDeleteForClear()
        {
            // Objects are yielded before element types, and each node is visited once per
            // dictionary entry.
            foreach (var child in Objects.Values.Concat(ElementTypes.Values))
            {
                var domainObject = child.DomainObject;
                // Nodes without a domain object have no ObjectId to report, so they are skipped
                // rather than yielded with an empty id.
                if (domainObject is null)
                {
                    continue;
                }

                // When either the external properties or the Revit base is missing, the id falls
                // back to an empty string, which the next check then skips.
                var databaseId = domainObject.ExternalProperties?.RevitObjectBase?.ElementId.ToString()
                    ?? string.Empty;

                // Only entries that carry a Revit element id are returned, so callers always get a
                // non-empty databaseId paired with the ObjectId.
                if (string.IsNullOrEmpty(databaseId))
                {
                    // There should always be one (even if it is empty). Something's wrong here.
                    continue;
                }

                // Yielded lazily, so the dictionaries are read during enumeration and must not be
                // modified while the caller iterates.
                yield return (domainObject.ObjectId, databaseId);
            }
        }

        /// <summary>
        /// Gets the version guid for the file.
        /// </summary>
        public Guid VersionGuid =>
            TopLevelAsset.ExternalProperties
            ?.RevitObjectBase
            ?.Version ?? Guid.Empty;

        /// <summary>
        /// Gets the DomainObject for this node.
        /// </summary>
        public DomainObject DomainObject => TopLevelAsset;

        /// <summary>
        /// Gets the Zalsavex object identifier.
        /// </summary>
        public Guid? ZalsavexObjectId => TopLevelAsset.ObjectId;

        /// <summary>
        /// Gets a value indicating whether this instance is cropped.
        /// </summary>
        public bool? IsCropped => null;

        /// <summary>
        /// Gets the parent.
        /// </summary>
        public FlatSceneStateIndex Parent { get; }

        /// <summary>
        /// Gets the Revit geometry symbol identifier.
        /// </summary>
        public ElementId GeometrySymbolId =>
            TopLevelAsset.ExternalProperties
            ?.RevitSymbolMetadata
            ?.GeometrySymbolId.ToElementId()
            ?? ElementId.InvalidElementId;

        /// <summary>
        /// Determines whether this <see cref="FlatSceneStateIndex"/> is header only.
        /// </summary>
        public bool IsHeaderOnly => TopLevelAsset.ContainedReferenceIds is null
            || TopLevelAsset.ContainedReferenceIds.Count == 0;

        /// <summary>
        /// Determines whether this <see cref="FlatSceneStateIndex"/> is contentless.
        /// </summary>
        public bool IsContentless => IsHeaderOnly &&
            Objects.Count == 0 &&
            GeometryObjects.Count == 0 &&
            Symbols.Count == 0 &&
            ElementTypes.Count == 0 &&
            Links.Count == 0 &&
            CADLinks.Count == 0 &&
            Components.Count == 0;
    }
}
