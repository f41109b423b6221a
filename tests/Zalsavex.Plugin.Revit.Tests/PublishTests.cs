using Autodesk.Revit.DB;
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Api;
using Zalsavex.Plugin.Revit.Automation;
using Zalsavex.Plugin.Revit.Streaming;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class PublishTests(RevitAddinHost host)
{
    /// <summary>
    /// The automation API as another add-in reaches it: publishing a document's 3-D model to a new project of the
    /// user's organization on the backend stand-in, then reading the published model back from the backend.
    /// </summary>
    [Fact]
    public async Task AutomationApiPublishesTheModelToTheBackend()
    {
        var api = ZalsavexApiAccessor.Api;
        Assert.True(api.IsUserAuthenticated());
        var transport = host.Get<ITransport>();
        var user = (await transport.GetUser(CancellationToken.None))!;
        var organization = (await transport.GetOrganizations(user.UserId, CancellationToken.None)).First();
        var document = host.Open("office.json");

        var result = await api.PublishAsync(new ZalsavexPublishOptions
        {
            Document = document,
            OrganizationId = organization.OrganizationId,
            ProjectName = "Office",
            AssetName = "Office model",
        });

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var project = Assert.Single(await transport.GetOrganizationProjects(organization.OrganizationId, false, CancellationToken.None), p => p.ProjectName == "Office");
        Assert.Equal(project.ProjectId, result.ProjectId);
        Assert.NotNull(document.GetElement(new ElementId(30)));
        Assert.Contains(new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>(), v => v.Name == RevitConstants.ZalsavexPublishViewName);

        var published = await host.Get<GeometryCollectingService>().ExtractFlatSceneState(project, result.AssetId, CancellationToken.None);
        var meshes = published.FlatSceneState.OfType<DomainMesh>().ToList();
        // The two walls, in their material's colour (concrete, 160 of 255).
        Assert.Equal(2, meshes.Count(m => Math.Abs(m.BaseColor!.R - 160 / 255.0) < 1e-9));
        Assert.Single(published.FlatSceneState.OfType<DomainAssetInstance>());
    }
}
