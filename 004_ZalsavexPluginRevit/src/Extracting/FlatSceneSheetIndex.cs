using System.Collections.Generic;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extensions;

namespace Zalsavex.Plugin.Revit.Extracting;

/// <summary>
/// Per-update-run index of <see cref="DomainSheet"/> objects delivered with a flat scene state.
/// </summary>
internal sealed class FlatSceneSheetIndex
{
    /// <summary>An empty instance; primarily used for dummy initializations.</summary>
    public static FlatSceneSheetIndex Empty { get; } = new(
        new Dictionary<ElementId, DomainSheet>(),
        0);

    public IReadOnlyDictionary<ElementId, DomainSheet> Sheets { get; }
    public int ChangesetVersion { get; }

    private FlatSceneSheetIndex(
        Dictionary<ElementId, DomainSheet> sheets,
        int changesetVersion)
    {
        Sheets = sheets;
        ChangesetVersion = changesetVersion;
    }

    /// <summary>
    /// Builds an index of canonical sheets from <paramref name="scene"/> that belong to <paramref name="modelId"/>
    /// (the change set workspace model owning the job). Other child sheets in the flat scene state are ignored.
    /// </summary>
    public static FlatSceneSheetIndex FromScene(IEnumerable<DomainObject> scene, Guid modelId)
    {
        scene.ThrowIfNull();
        modelId.ThrowIfEmpty();

        var sheets = new Dictionary<ElementId, DomainSheet>();
        var changesetVersion = 0;
        foreach (var obj in scene)
        {
            switch (obj)
            {
                // The model asset itself is never indexed as a sheet.
                case DomainThreeDModelDynamicAsset model when model.ObjectId == modelId:
                    // Takes the owning model's changeset version; when the model is absent from
                    // the scene the version stays 0, the same as Empty.
                    changesetVersion = model.ChangesetVersion;
                    continue;
                case DomainSheet sheet:
                    TryAddSheet(sheet, modelId, sheets);
                    break;
            }
        }

        return new FlatSceneSheetIndex(sheets, changesetVersion);
    }

    private static void TryAddSheet(
        DomainSheet sheet,
        Guid modelId,
        Dictionary<ElementId, DomainSheet> sheets)
    {
        // Sheets with no parent are kept, while sheets whose parent is a different model are
        // ignored.
        if (sheet.ObjectId == Guid.Empty ||
            (sheet.ParentObjectId is { } parentId &&
            parentId != modelId))
        {
            return;
        }

        var elementIdValue = sheet.ExternalProperties?.RevitObjectBase?.ElementId ?? 0L;
        // Zero marks a missing element ID, and any non-positive value is rejected along with it.
        if (elementIdValue <= 0L)
        {
            return;
        }

        var elementId = elementIdValue.ToElementId();
        // When two sheets share an element ID, the first one in scene order is kept.
        if (!sheets.ContainsKey(elementId))
        {
            sheets.Add(elementId, sheet);
        }
        
    }
}
