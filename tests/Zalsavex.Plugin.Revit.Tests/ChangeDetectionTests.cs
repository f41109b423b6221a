/*
 * Opens a JSON-described document through the shared RevitAddinHost, extracts it through view 30
 * before and after an edit made in a Transaction, and diffs the two extractions. The first
 * extraction goes through FlatSceneStateDiffer against FlatSceneStateIndex.Empty, which reports
 * everything as created. DocumentNodeDiffer then diffs the second extraction against the first,
 * with the edited element ids in ChangesDetectionOptions.
 */
using System.Collections.Immutable;
using Autodesk.Revit.DB;
using Xunit;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Streaming;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class ChangeDetectionTests(RevitAddinHost host)
{
    /// <summary>
    /// The stream's delta: the document extracted before and after an edit. The edited wall is modified and keeps its
    /// published object, the deleted wall is deleted, the untouched desk is not reported.
    /// </summary>
    [Fact]
    public void EditsBetweenTwoStatesOfADocumentAreDetected()
    {
        var document = host.Open("office.json");
        var view = (View3D)document.GetElement(new ElementId(30));
        var collecting = host.Get<GeometryCollectingService>();
        var filter = host.Get<ElementFilterProvider>().ElementsFilter;

        var before = collecting.ExtractDocumentNode(document, view, filter, CancellationToken.None);
        // Against an empty index every extracted element is new, including the project information
        // element.
        var first = host.Get<FlatSceneStateDiffer>().DiffAndMap(before, FlatSceneStateIndex.Empty, new ChangesDetectionOptions(false, null));
        var projectInformation = document.ProjectInformation!.Id.Value;
        // Order sorts the ids, so the check does not depend on extraction order: walls 100 and 102
        // plus project information, with the desk as the single created instance.
        Assert.Equal([100L, 102L, projectInformation], first.Elements.Created.Select(n => n.ElementId.Value).Order());
        Assert.Single(first.Instances.Created);
        // The published objects of both walls are kept so the delta's object ids can be compared
        // with them.
        var editedWall = first.Elements.Created.Single(n => n.ElementId.Value == 100).DomainObject;
        var deletedWall = first.Elements.Created.Single(n => n.ElementId.Value == 102).DomainObject;

        // Revit accepts parameter edits and deletions only inside a started transaction, and they
        // take effect on Commit.
        using (var transaction = new Transaction(document, "Edit walls"))
        {
            transaction.Start();
            document.GetElement(new ElementId(100)).get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.Set("W1-revised");
            document.Delete(new ElementId(102));
            transaction.Commit();
        }

        var after = collecting.ExtractDocumentNode(document, view, filter, CancellationToken.None);
        // Only element 100 is listed as changed. The deletion of 102 has to come from comparing
        // the after extraction with the before one.
        var diff = host.Get<DocumentNodeDiffer>().DiffAndMap(after, before,
            new ChangesDetectionOptions(false, ImmutableHashSet.Create(new ElementId(100)), null));

        var modified = Assert.Single(diff.Elements.Modified);
        Assert.Equal(100, modified.ElementId.Value);
        // The modified wall carries the object id it was created with, not a new one.
        Assert.Equal(editedWall.ObjectId, modified.DomainObject.ObjectId);
        Assert.Equal(deletedWall.ObjectId, Assert.Single(diff.Elements.Deleted).DomainObject.ObjectId);
        Assert.Empty(diff.Elements.Created);
        // The desk was untouched, so no instance is created, modified or deleted.
        Assert.True(diff.Instances.Empty);
    }

    /// <summary>
    /// An edit of an instance nested in a family's type (the chair of the desk), the type itself untouched: the delta
    /// reports the desk's type as modified with the chair among its modified components.
    /// </summary>
    [Fact]
    public void EditOfANestedInstanceIsReportedWithItsType()
    {
        var document = host.Open("desk-with-chair.json");
        var view = (View3D)document.GetElement(new ElementId(30));
        var collecting = host.Get<GeometryCollectingService>();
        var filter = host.Get<ElementFilterProvider>().ElementsFilter;

        var before = collecting.ExtractDocumentNode(document, view, filter, CancellationToken.None);
        // Only this diff's effect is needed here; its result is not checked.
        host.Get<FlatSceneStateDiffer>().DiffAndMap(before, FlatSceneStateIndex.Empty, new ChangesDetectionOptions(false, null));

        using (var transaction = new Transaction(document, "Edit chair"))
        {
            transaction.Start();
            document.GetElement(new ElementId(103)).get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.Set("C1-revised");
            transaction.Commit();
        }

        var after = collecting.ExtractDocumentNode(document, view, filter, CancellationToken.None);
        var diff = host.Get<DocumentNodeDiffer>().DiffAndMap(after, before,
            new ChangesDetectionOptions(false, ImmutableHashSet.Create(new ElementId(103)), null));

        // The chair, element 103, is nested in the desk's type 50. Editing it reports that type as
        // a modified symbol with the chair as its one modified component, and no instance change.
        var desk = Assert.Single(diff.Symbols.Modified);
        Assert.Equal(50, desk.FamilySymbolNode.ElementId.Value);
        Assert.Equal(103, Assert.Single(desk.Components.Modified).ElementId.Value);
        Assert.True(diff.Instances.Empty);
    }
}
