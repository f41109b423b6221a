using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Resources;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Zalsavex.Plugin.UI.ViewModels;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class CommentTests(RevitAddinHost host)
{
    /// <summary>
    /// A comment's marker in a view (what placing, showing, moving and deleting a comment do to the document's
    /// temporary graphics): shown at the comment's point with the comment bitmap, moved, hidden while comments are off,
    /// and removed.
    /// </summary>
    [Fact]
    public void CommentMarkerIsPlacedMovedHiddenAndRemoved()
    {
        var document = host.Open("office.json");
        var viewModel = host.Get<NoodleViewModel>();
        var repository = new RevitCommentsRepository();
        var graphics = new RevitCommentGraphicsManager(document, viewModel, repository, host.Get<RevitAddinContentLocator>());
        var comment = new RevitComment(document, new ElementId(30), CommentType.ThreeD, new XYZ(5, 0, 3),
            new DomainComment { ObjectId = Guid.NewGuid(), Content = "Check the opening" });
        repository.Add(comment);
        var id = comment.RootCommentId!.Value;
        var controls = TemporaryGraphicsManager.GetTemporaryGraphicsManager(document).Controls;

        var index = graphics.CreateCommentGraphics(comment.Position!, new ElementId(30), id);
        Assert.True(controls[index].Data.Position.IsAlmostEqualTo(new XYZ(5, 0, 3)));
        Assert.Equal(host.Get<RevitAddinContentLocator>().CommentBitmapPath, controls[index].Data.ImagePath);
        Assert.Equal(viewModel.ShowCommentsOnViews, graphics.IsCommentVisible(id));

        graphics.UpdateLocation(id, new XYZ(6, 0, 3));
        Assert.True(controls[index].Data.Position.IsAlmostEqualTo(new XYZ(6, 0, 3)));

        graphics.HideAll();
        Assert.False(controls[index].Visible);

        graphics.Remove(id);
        Assert.False(graphics.HasGraphics(id));
        Assert.False(controls.ContainsKey(index));
    }
}
