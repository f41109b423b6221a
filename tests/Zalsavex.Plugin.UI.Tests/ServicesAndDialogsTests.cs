/*
 * Tests the UI host's service container and the panel behaviour that sits on it. The first test
 * checks that views and view-models resolve, with their constructor needs registered. The second
 * checks that applying a settings preset rewrites the endpoints and Revit flags while keeping the
 * file's other keys. The third checks what the dialog builders produce. The last checks that
 * organization subscription state drives the access-blocked screen and the scripts it sends. All
 * tests share one host, so state such as the theme provider and organization registry carries
 * between them.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.State;
using Zalsavex.Plugin.Core.Text;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Settings;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.UI.Views;
using Zalsavex.Plugin.UI.WebView;

namespace Zalsavex.Plugin.UI.Tests;

/// <summary>
/// Joins the collection so every test here gets the same UiHostFixture instance instead of building
/// its own host.
/// </summary>
[Collection(nameof(UiHostCollection))]
public class ServicesAndDialogsTests(UiHostFixture host)
{
    [Fact]
    public void AddUIServicesRegistersWhatTheViewModelsAndViewsTake()
    {
        var services = host.Services;
        // Asking IServiceProviderIsService checks registration without constructing anything,
        // which matters for the views that need a window.
        var isService = services.GetRequiredService<IServiceProviderIsService>();
        foreach (var type in new[] { typeof(NoodleView), typeof(CommentEditorView), typeof(MessageBoxView), typeof(MessageBoxFactory), typeof(ModalsHelper), typeof(CommentEditorViewModel), typeof(NoodleViewModel) })
        {
            Assert.True(isService.IsService(type), type.Name);
        }

        // Everything the panel's view-models take comes from the container; the project
        // view-model's plain logger is handed in by the add-in that derives from it.
        foreach (var parameter in typeof(NoodleViewModel).GetConstructors().Single().GetParameters()
                     .Concat(typeof(NoodleProjectViewModel).GetConstructors().Single().GetParameters()))
        {
            // A parameter passes either as the plain non-generic ILogger or as any registered
            // type; anything else fails with the parameter's name.
            Assert.True(parameter.ParameterType == typeof(Microsoft.Extensions.Logging.ILogger) || isService.IsService(parameter.ParameterType), parameter.Name);
        }

        // The services without a window resolve, once each; the theme state is shared.
        var theme = services.GetRequiredService<UIThemeProvider>();
        // Resolving twice and getting the same instance shows the theme provider is a single
        // shared object.
        Assert.Same(theme, services.GetRequiredService<UIThemeProvider>());
        Assert.NotNull(services.GetRequiredService<NoodleAppInteractionObserver>());
        // Path.Combine gives the expected suffix the platform's separator, so the check holds on
        // any OS.
        Assert.EndsWith(Path.Combine("WebView2", "Tests"), services.GetRequiredService<WebView2EnvironmentProvider>().UserDataFolder);
        Assert.EndsWith("noodle-plugin-app/index.html?backend=Design", services.GetRequiredService<WebAppUriProvider>().NoodleZalsavex2());
        // The dark-theme message reaches the shared provider before the message box view-model is
        // built, so it starts with IsLightTheme false.
        Messenger.Send(new UIThemeChangedMessage(false));
        Assert.False(new MessageBoxViewModel(theme).IsLightTheme);
        // Switches back to light, since the shared host's theme state outlives this test.
        Messenger.Send(new UIThemeChangedMessage(true));
    }

    [Fact]
    public void SwitchingASettingsFileToAPresetWritesItAndKeepsTheOtherSettings()
    {
        // A fresh temp directory per run keeps the written file from colliding with earlier runs.
        var path = Path.Combine(Directory.CreateTempSubdirectory("zalsavex-ui-settings-").FullName, "revit-settings.json");
        // Keys the preset does not touch (the releases feed, telemetry, Revit "Other", logging)
        // are included so the test can check that they survive.
        File.WriteAllText(path, new JsonObject
        {
            ["Core"] = new JsonObject { ["ApiEndpoint"] = "http://127.0.0.1:9", ["HiveEndpoint"] = "http://127.0.0.1:9", ["InstallerReleasesRepositoryUrl"] = "feed", ["EnableTelemetry"] = false },
            ["Revit"] = new JsonObject { ["PublishRoomBoundaries"] = false, ["Other"] = 7 },
            ["Logging"] = new JsonObject { ["Level"] = "Debug" },
        }.ToJsonString());

        var before = SettingsFiles.Load(path);
        Assert.Equal(SettingsHost.Revit, before.Host);
        var preset = SettingsPresets.All.Last();
        // Apply writes to the file on disk; the reload below reads it back rather than trusting
        // the in-memory object.
        SettingsFiles.Apply(before, preset, publishRoomBoundaries: true, nativeGeometryExport: true);

        var after = SettingsFiles.Load(path);
        Assert.Equal(preset.Options.ApiEndpoint, after.EnvironmentOptions.ApiEndpoint);
        Assert.Equal(preset.Options.HiveEndpoint, after.EnvironmentOptions.HiveEndpoint);
        // Both flags were false in the file, so true here proves the arguments to Apply were
        // written.
        Assert.Equal((true, true), (after.PublishRoomBoundaries, after.NativeGeometryExport));
        Assert.Equal("feed", after.EnvironmentOptions.InstallerReleasesRepositoryUrl);
        Assert.False(after.Root["Core"]!["EnableTelemetry"]!.GetValue<bool>());
        Assert.Equal(7, after.Root["Revit"]!["Other"]!.GetValue<int>());
        Assert.Equal("Debug", after.Root["Logging"]!["Level"]!.GetValue<string>());
    }

    [Fact]
    public void MessageBoxesGetTheContentAndButtonsOfTheirKind()
    {
        var theme = host.Services.GetRequiredService<UIThemeProvider>();

        // The asset name dialog: the input starts with the current name and keeps what is typed;
        // its buttons close through the window's OK and Cancel.
        var closes = new List<string>();
        // Arguments are the starting text, the cancel action, the OK action, the theme and the
        // title.
        var input = new InputModalViewModel("Model 1", () => closes.Add("cancel"), () => closes.Add("ok"), theme, UIStrings.NewAssetName_Title);
        Assert.True(input.IsEnableInput);
        Assert.Equal("Model 1", input.InputValue);
        input.InputValueChanged.ExecuteIfCan("Model 2");
        // "other" matches no button id, so it adds nothing to closes; only the "ok" click and
        // Close are recorded, in that order.
        input.ButtonClicked.ExecuteIfCan("other");
        input.ButtonClicked.ExecuteIfCan("ok");
        input.Close.ExecuteIfCan();
        Assert.Equal("Model 2", input.InputValue);
        Assert.Equal(["ok", "cancel"], closes);
        Assert.Equal(["ok", "cancel"], input.Buttons.Select(b => b.Id));

        // Each failure kind maps to a single text entity with its own message.
        Assert.Equal(UIStrings.UserMessage_SignInFailed_SessionExpired, DialogMessages.SignInFailureMessage(SignInFailureKind.SessionExpired).Single().Content);
        Assert.Equal(UIStrings.UserMessage_SignInFailed_Connection, DialogMessages.SignInFailureMessage(SignInFailureKind.ConnectionFailed).Single().Content);

        // A conflict names who changed the asset and when.
        var asset = new DomainThreeDModelDynamicAsset { Name = "Facade", CreatedByUser = new DomainUser(Guid.NewGuid(), "ann@example.test") { DisplayName = "Ann" }, ModifiedTimestamp = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
        // The conflict message is two parts: fixed text, then a span with the user and a time-ago
        // entity built from ModifiedTimestamp.
        var conflict = DialogMessages.StreamConflict(new AssetValidationException(asset));
        Assert.Equal(UIStrings.UserMessage_ReplaceExistingAsset, conflict[0].Content);
        Assert.Equal([TextEntityType.Span, TextEntityType.TimeAgo], conflict[1].Entities.Select(e => e.Type));
        Assert.Contains("Ann", conflict.ToJson());

        var legacy = DialogMessages.LegacySheetSetSelected("Set A");
        Assert.Equal([UIStrings.LegacySheetSetSelected_Body, "Set A"], legacy.Select(e => e.Content));
    }

    [Fact]
    public void AUserWithoutAccessGetsTheAccessBlockedScreen()
    {
        // Fresh panel and project view-models are created on the shared host.
        var (noodle, project) = host.CreateViewModels();
        var scripts = new List<string>();
        // scripts.Add collects each script the view would run in the web view, so the assertions
        // can check what was sent.
        using var accessView = new AccessBlockedView(scripts.Add) { Data = project.AccessBlockedViewModel };

        // The organization says the user is not one of its members.
        var organizationId = Guid.NewGuid();
        var organizations = host.Services.GetRequiredService<StateRegistry<Guid, OrganizationState>>();
        // The state is set to NoAccess before the project is pointed at the organization, so
        // assigning OrganizationId picks it up.
        organizations.Get(organizationId).Update(s => new OrganizationState(s, SubscriptionStatus.NoAccess));
        project.OrganizationId = organizationId;

        var blocked = project.AccessBlockedViewModel;
        Assert.True(blocked.IsAccessBlocked);
        Assert.Equal("subscriptionNotValid", project.ActivePanel);
        Assert.Equal((UIStrings.SubscriptionStatus_Title_NoAccess, UIStrings.SubscriptionStatus_Note_ContactAdmin), (blocked.Title, blocked.Note));
        Assert.Contains("Zalsavex.Noodle.SendSetSubscriptionNotValidEvent(true)", scripts);
        Assert.Contains($"Zalsavex.Noodle.SendSetSubscriptionNotValidTitleEvent(\"{UIStrings.SubscriptionStatus_Title_NoAccess}\")", scripts);
        Assert.Contains("Zalsavex.Noodle.SendSetSubscriptionNotValidButtonLabelEvent()", scripts);

        // Access given back: the screen goes and the panel returns to sharing.
        organizations.Get(organizationId).Update(s => new OrganizationState(s, SubscriptionStatus.Valid));
        Assert.False(blocked.IsAccessBlocked);
        Assert.Equal("share", project.ActivePanel);
        Assert.Equal("Zalsavex.Noodle.SendSetSubscriptionNotValidEvent(false)", scripts.Last());

        // A user in no organization: the button asks for the user and organizations again.
        noodle.ShowNoOrganizationAccessBlocked(noodle.AccessBlockedViewModel);
        Assert.Equal(UIStrings.NoOrganization_Title, noodle.AccessBlockedViewModel.Title);
        // The token is kept before the click so its cancellation and replacement can be checked
        // afterwards.
        var request = noodle.CancellationToken;
        accessView.Data = noodle.AccessBlockedViewModel;
        // A dynamic object carrying only EventName is enough for HandleWebMessage to route the
        // button click.
        dynamic click = new System.Dynamic.ExpandoObject();
        click.EventName = "noodleSubscriptionNotValidCtaButtonClickedEvent";
        accessView.HandleWebMessage(click);
        Assert.True(request.IsCancellationRequested);
        // The click cancels the old token and hands out a new one for the fresh request.
        Assert.NotEqual(request, noodle.CancellationToken);
    }
}
