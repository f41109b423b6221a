using Autodesk.Revit.DB;
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.UI.Commands;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class SheetTests(RevitAddinHost host)
{
    /// <summary>
    /// Sheets published from a connected document: with the sheet in the print dialog's in-session set, the panel's
    /// new sheet asset and sheet publishing send the sheet set, its view exported as an image, to the backend.
    /// </summary>
    [Fact]
    public async Task SheetSetIsPublishedToTheBackend()
    {
        var project = await host.CreateProject("Sheet office");
        var document = host.Open("office.json");
        var state = host.OnMainThread(() =>
        {
            var views = new ViewSet();
            views.Insert((View)document.GetElement(new ElementId(200)));
            document.PrintManager.ViewSheetSetting.InSession.Views = views;
            return host.Get<DocumentStateManager>()[document];
        });
        var panel = state.NoodleProjectViewModel;

        var sheetSet = Guid.Empty;
        state.SheetSelection.SelectionChanged += (_, selected) => sheetSet = selected.Id != Guid.Empty ? selected.Id : sheetSet;

        panel.ChangeProjectCommand.Execute(new ChangeProjectCommandParameter(project));
        panel.PublishNewSheetAssetCommand.Execute(true);
        panel.ChangePublishingSheetsCommand.Execute(true);
        Assert.True(await host.IdleUntil(() => sheetSet != Guid.Empty));

        var transport = host.Get<ITransport>();
        Assert.True(await host.IdleUntil(() => transport.GetFlatSceneState(project, sheetSet, Array.Empty<Guid>(), false, false, CancellationToken.None)
            .GetAwaiter().GetResult().OfType<DomainAssetInstance>().Any()));
    }
}
