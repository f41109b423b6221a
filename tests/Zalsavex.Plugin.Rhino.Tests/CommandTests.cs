using Rhino;
using Rhino.Geometry;
using Rhino.StandIn;
using Rhino.UI;
using Xunit;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.Rhino.UI;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class CommandTests(RhinoPluginServices plugin)
{
    /// <summary>
    /// The loaded plug-in has registered its panel; the Plugin command opens or closes it and, run
    /// again, turns it back, and the panel's visibility reaches the panel's view-models. (Creating
    /// the panel, an Eto control around the WebView2, is where its window would open: Eto has no
    /// platform here.)
    /// </summary>
    [Fact]
    public void PluginCommandTogglesThePanel()
    {
        RhinoSession.Start(new Version(8, 0), null);
        Assert.Contains(typeof(ZalsavexPanel), Panels.RegisteredPanelTypes);
        var visibility = new List<bool>();
        Messenger.Register<NoodlePanelVisibilityChangedMessage>(visibility, m => visibility.Add(m.IsVisible));

        var wasOpen = Panels.IsPanelVisible(typeof(ZalsavexPanel));

        Assert.True(RhinoApp.RunScript("Plugin", echo: false));
        Assert.Equal(!wasOpen, Panels.IsPanelVisible(typeof(ZalsavexPanel)));
        Assert.Equal(!wasOpen, visibility.Last());
        Assert.True(RhinoApp.RunScript("Plugin", echo: false));
        Assert.Equal(wasOpen, Panels.IsPanelVisible(typeof(ZalsavexPanel)));
        Assert.Equal(wasOpen, visibility.Last());

        Messenger.Unregister<NoodlePanelVisibilityChangedMessage>(visibility);
    }

    /// <summary>
    /// On a document published to a project, the add-comment command asks for a point and places
    /// a comment pin there, selected for the comment editor (whose window would open next).
    /// </summary>
    [Fact]
    public void AddCommentCommandPlacesAPinAtThePickedPoint()
    {
        var doc = RhinoSession.Start(new Version(8, 0), null);
        var transport = plugin.Get<ITransport>();
        var project = Wait(() => transport.CreateProject("Comments", null, null, CancellationToken.None))!;
        doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1000, 1000, 1000))!);
        var state = PluginFacade.StreamingState;
        state.ChangeProject(project, requestMetadata: false);
        state.GeometrySelection.Apply(AssetSelectionIntent.NewDraft("Office"));
        state.StreamEnabled = true;
        PumpUntil(() => state.GeometryAsset.IsPublished && Wait(() => transport.GetDynamicAssets(project, CancellationToken.None))!.Any());

        Assert.True(RhinoApp.RunScript("ZalsavexPluginAddComment 100,200,300", echo: false));
        var pin = Assert.IsType<CommentRhinoObject>(Assert.Single(doc.Objects.GetSelectedObjects(false, false)));
        Assert.Equal(new Point3d(100, 200, 300), pin.PointGeometry.Location);

        state.StreamEnabled = false;
    }

    private static void PumpUntil(Func<bool> condition)
    {
        for (var until = DateTime.UtcNow.AddSeconds(60); !condition() && DateTime.UtcNow < until;)
        {
            RhinoSession.Pump(TimeSpan.FromMilliseconds(50));
        }
    }

    private static T Wait<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();
}
