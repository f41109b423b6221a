using Rhino.Geometry;
using Xunit;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.Rhino.Metadata;
using static Zalsavex.Plugin.Rhino.Tests.RhinoPluginServices;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class CommentTests(RhinoPluginServices plugin)
{
    /// <summary>
    /// Below the comment scheduler (which takes ModalsHelper, WPF): a comment on a published model, as the editor's
    /// send makes it, goes into the plug-in's comment repository and to the backend stand-in through Core's create
    /// operation, which the scheduler would schedule.
    /// </summary>
    [Fact]
    public void CommentOnAPublishedModelReachesTheRepositoryAndTheBackend()
    {
        var doc = NewDocument();
        doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1000, 1000, 1000))!);
        var project = plugin.CreateProject("Comments");
        var modelId = Guid.NewGuid();
        plugin.Publish(doc, project, modelId, Guid.NewGuid(), new Snapshot());
        var root = new DomainComment { ObjectId = Guid.NewGuid(), Content = "Check the corner", ParentObjectId = modelId, TargetPoint = new DomainPoint3D(0.1, 0.2, 0.3) };
        var comment = new RhinoComment(doc.RuntimeSerialNumber, Guid.NewGuid(), root);
        var repository = plugin.Get<RhinoCommentsRepository>();
        var transport = plugin.Get<ITransport>();

        var create = new CreateCommentBackendOperation(repository, comment, transport, project, modelId, null, null);
        create.Begin();
        Wait(async () => { await create.Execute(CancellationToken.None); return true; });

        Assert.Same(comment, repository.Find(root.ObjectId));
        var sent = Assert.Single(Wait(() => transport.GetAssetComments(project, modelId, CancellationToken.None)));
        Assert.Equal("Check the corner", sent.Content);
    }
}
