/*
 * Exercises the core plug-in's state objects without a backend. It covers user-setting changes
 * that return an updated copy and a changed flag, and the JSON round trip of the settings request
 * body. It also covers ordering of a generic observable state under overlapping updates, the asset
 * selection coordinator's intents and its reconciliation with server-listed assets, and the stream
 * result built from progress counters. Each test builds its inputs in memory and asserts on return
 * values, snapshots or collected notifications, so the tests share no state.
 */
using Almetia.Core.Serialization.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Core.Tests;

public class StateTests
{
    [Fact]
    public void SettingsChangesApplyToACopyAndReportWhetherAnythingChanged()
    {
        var document = Guid.NewGuid();
        var project = new DomainProject { ProjectId = 5, ProjectName = "Tower", ProjectGuid = Guid.NewGuid() };
        var remote = new UserSettings { Plugin = new PluginSettings { ShowComments = true } };

        // UpdateRequired must leave remote untouched and hand back new plugin settings in added,
        // carrying over fields it did not change, such as ShowComments; the next three asserts
        // check both halves.
        Assert.True(new AddStreamConfigSetting(document, new ProjectStreamConfig(project, Guid.NewGuid())).UpdateRequired(remote, out var added));
        Assert.Null(remote.Plugin.LatestStreamConfigMap);
        Assert.Equal(5, added.LatestStreamConfigMap![document].ProjectId);
        Assert.True(added.ShowComments);

        remote.Plugin = added;
        // Now that remote holds added, adding the same project and board for the same document
        // must report no change.
        Assert.False(new AddStreamConfigSetting(document, new ProjectStreamConfig(project, added.LatestStreamConfigMap[document].BoardId)).UpdateRequired(remote, out _));
        // The setting takes a list of project ids: with 5 listed, the entry for project 5 stays
        // and nothing changes; with only 6 listed, the entry is dropped and the map becomes empty.
        Assert.False(new UpdateLatestStreamConfigMapSetting([5]).UpdateRequired(remote, out _));
        Assert.True(new UpdateLatestStreamConfigMapSetting([6]).UpdateRequired(remote, out var pruned));
        Assert.Empty(pruned.LatestStreamConfigMap!);
        Assert.False(new UpdateShowCommentsSetting(true).UpdateRequired(remote, out _));
        // Starting from a UserSettings with no plugin settings, an organization update must still
        // report a change and produce plugin settings holding the id.
        Assert.True(new UpdateOrganizationSetting(Guid.NewGuid()).UpdateRequired(new UserSettings(), out var fromEmpty));
        Assert.NotNull(fromEmpty.LatestOrganizationId);
    }

    [Fact]
    public void SettingsSurviveTheRestBody()
    {
        var document = Guid.NewGuid();
        var settings = new UserSettings
        {
            Plugin = new PluginSettings
            {
                LatestOrganizationId = Guid.NewGuid(),
                SheetResolution = SheetResolution.DPI_300,
                LatestStreamConfigMap = new() { [document] = new ProjectStreamConfig(new DomainProject { ProjectId = 9, ProjectName = "P" }, Guid.NewGuid()) },
            }
        };

        // The settings travel as PropertyBlob of UserSettingsRequest. The map entry must compare
        // equal after the trip and still convert back to a project with id 9.
        var json = AlmetiaJsonSerializer.Serialize(new UserSettingsRequest { PropertyBlob = settings });
        var back = AlmetiaJsonSerializer.Deserialize<UserSettingsRequest>(json).PropertyBlob!.Plugin!;

        Assert.Equal(settings.Plugin.LatestOrganizationId, back.LatestOrganizationId);
        Assert.Equal(SheetResolution.DPI_300, back.SheetResolution);
        Assert.Equal(settings.Plugin.LatestStreamConfigMap[document], back.LatestStreamConfigMap![document]);
        Assert.Equal(9, back.LatestStreamConfigMap[document].ToDomainProject().ProjectId);
    }

    [Fact]
    public void ConcurrentUpdatesReachSubscribersInTheOrderTheyWereApplied()
    {
        // The first subscriber, on seeing 1, starts Update(2) on a pool thread. The 500 ms bound
        // keeps that announcement from waiting forever if the second update cannot proceed until
        // it returns.
        var state = new State.State<int>(0);
        Task? other = null;
        // While the first update is being announced, another thread updates the state.
        state.Subscribe(v =>
        {
            if (v == 1)
            {
                other = Task.Run(() => state.Update(2));
                other.Wait(500);
            }
        });
        var seen = new List<int>();
        // seen is locked because the second update may announce on the pool thread.
        state.Subscribe(v => { lock (seen) seen.Add(v); });

        state.Update(1);
        // other is assigned inside the first subscriber during Update(1), so it is set here;
        // waiting ensures the second announcement finished before the asserts.
        other!.Wait();

        Assert.Equal(2, state.Current);
        Assert.Equal(2, seen.Last());
    }

    [Fact]
    public void AssetSelectionDraftCanBeCancelledBackToTheSelectedAsset()
    {
        // The factory supplies the name a new draft starts with.
        var coordinator = new AssetSelectionCoordinator(() => "Default name", NullLogger.Instance);
        var changes = new List<AssetSelectionSnapshot>();
        coordinator.SelectionChanged += (_, s) => changes.Add(s);
        var assetId = Guid.NewGuid();

        coordinator.Apply(AssetSelectionIntent.SelectExisting(assetId, "Model A"));
        // Selecting the same asset a second time must raise no event, so with the draft and the
        // cancel there are three events in all.
        coordinator.Apply(AssetSelectionIntent.SelectExisting(assetId, "Model A"));
        coordinator.Apply(AssetSelectionIntent.NewDraft());
        Assert.True(coordinator.Snapshot.IsNewDraftInProgress);
        Assert.Equal("Default name", coordinator.Snapshot.Name);

        // The intent carries Guid.Empty, yet the snapshot must return to the asset selected before
        // the draft, published and with assetId.
        coordinator.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.UserCancelledNew, Guid.Empty));
        Assert.True(coordinator.Snapshot.IsPublished);
        Assert.Equal(assetId, coordinator.Snapshot.Id);
        Assert.Equal(3, changes.Count);

        // A rename aimed at a different id leaves the selected asset's name as it was, while
        // deleting the selected asset clears the selection to mode None.
        coordinator.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.UserRenamed, Guid.NewGuid(), "Other"));
        Assert.Equal("Model A", coordinator.Snapshot.Name);
        coordinator.Apply(new AssetSelectionIntent(AssetSelectionChangeReason.AssetDeleted, assetId));
        Assert.Equal(AssetSelectionMode.None, coordinator.Snapshot.Mode);
    }

    [Fact]
    public void AssetSelectionFollowsTheAssetsTheServerLists()
    {
        var document = Guid.NewGuid();
        // The asset's DocumentId is the same document id, as a string, that each
        // ReconcileWithBackendAssets call passes.
        var mine = new DomainThreeDModelDynamicAsset
        {
            ObjectId = Guid.NewGuid(),
            Name = "Published",
            ExternalProperties = new DomainExternalProperties { CommonTopLevelAsset = new DomainCommonTopLevelAsset { DocumentId = document.ToString() } },
        };
        var coordinator = new AssetSelectionCoordinator(() => "Untitled", NullLogger.Instance);

        // One matching asset gets selected, a later list with a changed name updates the snapshot
        // name, and an empty list clears the selection to None.
        coordinator.ReconcileWithBackendAssets([mine], document);
        Assert.Equal(mine.ObjectId, coordinator.Snapshot.Id);

        mine.Name = "Renamed elsewhere";
        coordinator.ReconcileWithBackendAssets([mine], document);
        Assert.Equal("Renamed elsewhere", coordinator.Snapshot.Name);

        coordinator.ReconcileWithBackendAssets([], document);
        Assert.Equal(AssetSelectionMode.None, coordinator.Snapshot.Mode);
        // From an empty selection, EnsurePublishReady must start a draft named by the factory; a
        // factory returning only whitespace makes it return false.
        Assert.True(coordinator.EnsurePublishReady());
        Assert.Equal("Untitled", coordinator.Snapshot.Name);
        Assert.False(new AssetSelectionCoordinator(() => " ", NullLogger.Instance).EnsurePublishReady());
    }

    [Fact]
    public void PublishedObjectsAndSheetsAreReportedWithoutAFailure()
    {
        // Both phases are marked done with nonzero counts, so the result must be Succeeded and
        // carry no sheets-failed message formatted with the sheet count 2.
        var progress = new StreamingProgressInfo { PublishObjectsCount = 3, PublishedObjects = true, PublishSheetsCount = 2, PublishedSheets = true };

        var result = progress.CreateStreamResult("Tower", "Design");

        Assert.Equal(StreamResultStatus.Succeeded, result.Status);
        Assert.DoesNotContain(result.Message, e => e.Content == string.Format(UIStrings.StreamingProgress_PublishingSheetsFailed, 2));
    }
}
