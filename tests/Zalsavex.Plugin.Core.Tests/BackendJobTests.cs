/*
 * Runs the plug-in core's jobs end to end against a backend session started per test with
 * StartAsync, in one of two backend versions, and reaches services through the static Get
 * resolver. The tests cover sign-in through the separate plug-in manager process, projects and
 * boards, publishing through DefaultStreamTask with small converters defined here, importing
 * through SyncCoordinator with a recording bridge, and comments. They also cover live
 * notifications caused by a second user, settings sync, update checks, backend switching, refused
 * tokens and concurrent updates. The notification tests share one pattern: subscribe, wait for the
 * connection, then repeat another client's change through UntilReceivedAsync until the subscriber
 * sees one. Helpers at the end create projects, publish a level on top of a given version and
 * encode GUIDs big-endian for gRPC.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Converters;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Import.Progress;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Services;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Core.Vendored.Velopack;
using static Zalsavex.Plugin.Core.Tests.BackendSession;

namespace Zalsavex.Plugin.Core.Tests;

/// <summary>Core's jobs, each from Core's own start, against the backend stand-in.</summary>
public class BackendJobTests
{
    /// <summary>
    /// Shorthand for calls that take a token. The only test that cancels uses its own token source
    /// instead.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task SignInThroughTheLoginPageAndThePluginManagerThenSignOut()
    {
        // signIn: false leaves the session signed out, so this test performs the whole login
        // itself.
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex1, signIn: false);
        var authFlow = Get<IAuthFlow>();
        var credentials = Get<IUserCredentialsProvider>();
        // Counters for the auth events; they are checked after login and logout to show that each
        // event fires exactly once.
        int loggedIn = 0, loggedOut = 0;
        authFlow.OnLoggedIn += () => loggedIn++;
        authFlow.OnLoggedOut += () => loggedOut++;

        // The browser follows the login page's redirect to the zalsavex:// handler, the plug-in manager.
        var redirect = await session.LoginPageRedirectAsync(Ann);
        Assert.Equal("zalsavex", redirect.Scheme);
        // Runs the plug-in manager assembly through the dotnet host, passing the redirect URI as
        // its only argument.
        var manager = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "ZalsavexPluginManager.dll"), redirect.ToString() } })!;
        // Waits at most 60 seconds; a timeout fails the test before the exit code is read.
        Assert.True(manager.WaitForExit(60_000));
        Assert.Equal(0, manager.ExitCode);
        // The manager stores the credentials encrypted. The token is read here to compare it with
        // the one the login ends up using.
        var saved = UserCredentialsHelper.LoadAndDecrypt()!.AccessToken;

        // No browser is launched, so Login has to succeed from the credentials the manager saved.
        Assert.True(await authFlow.Login(launchBrowser: false));

        var current = credentials.GetUserCredentials()!;
        Assert.Equal(1, loggedIn);
        Assert.Equal(Ann, current.Email);
        Assert.Equal("Ann Lee", current.UserDisplayName);
        // The placeholder pool id makes the forced refresh fail; the login goes on with the saved access token.
        Assert.Equal("<prod-user-pool-id>", current.PoolId);
        Assert.Equal(saved, current.AccessToken);
        Assert.Equal(Ann, (await Get<ITransport>().GetUser(None))!.Email);
        // The community token obtained through the auth flow must pass CheckJwtLifetime with an
        // argument of 60.
        Assert.True(Auth.Auth.CheckJwtLifetime(await authFlow.GetCommunityAccessTokenAsync(None), 60));

        authFlow.LogOut();

        // LogOut clears the in-memory state and the stored credentials, and raises OnLoggedOut
        // once.
        Assert.False(credentials.IsUserLoggedIn);
        Assert.Null(UserCredentialsHelper.LoadAndDecrypt());
        Assert.Equal(1, loggedOut);
    }

    [Fact]
    public async Task OrganizationsProjectsAndBoards()
    {
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex1);
        var transport = Get<ITransport>();
        var projects = Get<IProjectsService>();
        var user = (await transport.GetUser(None))!;
        // A fresh session has exactly one organization for the user, so Single also checks that
        // nothing else was created.
        var organization = Assert.Single(await transport.GetOrganizations(user.UserId, None));
        Assert.Equal("Ann Lee's organization", organization.Name);
        var snapshots = new List<ProjectsSnapshot>();
        // Collects every snapshot the projects service publishes, for the Contains check below;
        // disposing the subscription at the end of the test stops it.
        using var subscription = projects.Subscribe(organization.OrganizationId, snapshots.Add);

        var defaultBoard = Guid.NewGuid();
        var project = (await transport.CreateProject("Tower", organization.OrganizationId, defaultBoard, None))!;
        var board = (await transport.CreateBoard("Facade", project, None))!;
        // The project and board were created through the transport, not through the service, so
        // the service knows of them only after this refresh.
        await projects.TryRefreshAsync(organization.OrganizationId, RefreshTrigger.Publish);

        Assert.Equal(["Tower"], projects.GetCurrent(organization.OrganizationId).Projects.Select(p => p.ProjectName));
        Assert.Contains(snapshots, s => s.Projects.Any(p => p.ProjectId == project.ProjectId));
        // Both sides are sorted because the order ListBoards returns is not part of the check. The
        // project holds the default board passed at creation plus the created board.
        Assert.Equal(new[] { defaultBoard, board.ObjectId }.Order(), (await transport.ListBoards(project, None)).Select(b => b.ObjectId).Order());
        Assert.Equal("Tower", (await transport.GetProject(project.ProjectId, None))!.ProjectName);
        Assert.Equal(Ann, Assert.Single(await transport.GetProjectUsers(project, None)).Email);
        var checks = await transport.GetAuthorizeUserProjectsCheck(user.UserId, project, ["PROJECT:EDIT", "PROJECT:REMOVE_PROJECT"], None);
        Assert.True(checks["PROJECT:EDIT"] && checks["PROJECT:REMOVE_PROJECT"]);
        var copy = (await transport.CopyProject(project, "Tower copy", null, null, None))!;
        // The copy has the same two boards: the default one and Facade.
        Assert.Equal(2, (await transport.ListBoards(copy, None)).Count());
        Assert.True(await transport.DeleteProject(copy, None));
        // After the copy is deleted, only the original project is listed.
        Assert.Single(await transport.GetOrganizationProjects(organization.OrganizationId, true, None));
    }

    [Fact]
    public async Task OnBackend2AProjectIsDeletedByItsGuid()
    {
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex2);
        var transport = Get<ITransport>();
        var organizationId = await OrganizationIdAsync();
        var project = (await transport.CreateProject("Annex", organizationId, null, None))!;

        // The panel hands a backend-2 project on by its GUID.
        Assert.True(await transport.DeleteProject(new DomainProject { ProjectGuid = project.ProjectGuid }, None));
        // Checked by ProjectGuid, because that is the only identity the DomainProject passed to
        // DeleteProject carries.
        Assert.DoesNotContain(await transport.GetOrganizationProjects(organizationId, true, None), p => p.ProjectGuid == project.ProjectGuid);
    }

    [Fact]
    public async Task ACancelledAssetsRefreshTellsSubscribersItIsNoLongerSyncing()
    {
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex1);
        var project = (await Get<ITransport>().CreateProject("Tower", await OrganizationIdAsync(), null, None))!;
        var assets = Get<IProjectAssetsService>();
        using var cancel = new CancellationTokenSource();
        var statuses = new List<ProjectSyncStatus>();
        // The caller gives up as soon as the refresh starts.
        using var subscription = assets.Subscribe(project, snapshot =>
        {
            // Cancelling inside the callback happens while the refresh is still running, so the
            // refresh sees its token cancelled partway through.
            statuses.Add(snapshot.Status);
            if (snapshot.Status == ProjectSyncStatus.Syncing)
            {
                cancel.Cancel();
            }
        });

        await assets.TryRefreshAsync(project, RefreshTrigger.User, cancel.Token);

        // The status goes to Syncing, then back to NeverSynced because the refresh was cancelled
        // and the project had never synced. A cancelled refresh that left subscribers at Syncing
        // fails here.
        Assert.Equal([ProjectSyncStatus.Syncing, ProjectSyncStatus.NeverSynced], statuses);
    }

    [Fact]
    public async Task PublishingToBackend1UploadsTheRepresentationAndSendsTheChangesetAndItsArtifacts()
    {
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex1);
        var transport = Get<ITransport>();
        var project = (await transport.CreateProject("Drawings", await OrganizationIdAsync(), null, None))!;
        var assetId = Guid.NewGuid();
        var picture = Path.Combine(session.Folder, "plan.png");
        // Arbitrary bytes; the download below must return them unchanged.
        byte[] bytes = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4];
        File.WriteAllBytes(picture, bytes);
        var meshId = Guid.NewGuid();
        // MeshConverter's CanConvert accepts only MeshConversion; the FileConversion in the list
        // below is for FileConverter.
        var converter = new DesignAppConverter([new FileConverter(), new MeshConverter(meshId, assetId)]);

        // Two pending conversions go in: the picture file named Plan under assetId, and the
        // design-app mesh.
        var result = await new DefaultStreamTask(project, assetId, ConversionType.General,
            [new FileConversion(picture, "Plan", assetId, "file-1", "File", DomainChangeType.Create), new MeshConversion()],
            converter, new StreamProgressReporter(), transport, Get<IS3Transport>(), Options.CurrentValue,
            NullLogger.Instance, None).Start();

        Assert.True(result.IsSuccess);
        var asset = Assert.Single(await transport.GetStaticAssets(project, None));
        Assert.Equal("Plan", asset.Name);
        var representation = Assert.Single(asset.PropertyBlobRepresentations!);
        using var download = new HttpClient();
        // The signed URL is fetched with a plain HttpClient and no credentials, so the uploaded
        // bytes must be reachable through the URL alone.
        Assert.Equal(bytes, await download.GetByteArrayAsync(await transport.GetSignedResourceUrl(representation.RepresentationId.ToString(), None)));
        var changeset = Assert.Single(await transport.GetChangesetsAsync(project.ProjectId, null, None));
        // Looks up the artifact in the session's backend state, for the one changeset the
        // transport lists.
        var artifact = Assert.Single(session.State.Projects[project.ProjectId].Changesets.Single(c => c.Id == changeset.ChangesetId).Artifacts);
        // The artifact carries the mesh id because MeshConverter gives the box artifact the same
        // ObjectId as the mesh.
        Assert.Equal(meshId.ToString(), artifact["objectId"]!.ToString());
        Assert.Contains(await transport.GetFlatSceneState(project, assetId, true, true, None), o => o.ObjectId == meshId);
    }

    [Fact]
    public async Task PublishingToBackend2StreamsTheChangesetAndQueryReturnsIt()
    {
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex2);
        var transport = Get<ITransport>();
        var project = (await transport.CreateProject("Design", null, null, None))!;
        var (modelId, levelId) = (Guid.NewGuid(), Guid.NewGuid());

        // version is the changeset version the publish builds on; 0 is used for a model that has
        // no changesets yet.
        var result = await PublishLevelAsync(project, modelId, levelId, "Level 1", version: 0);

        Assert.True(result.IsSuccess && result.IsZalsavex2);
        // Reads back the model's entities through the persistence gRPC read client. Ids on this
        // wire are big-endian, so both the request and the check below use bigEndian: true; Guid's
        // default byte order would give a different id.
        var query = Get<PersistenceGrpcClientProvider>().GetReadClient()
            .Query(new QueryRequest { ModelId = ByteString.CopyFrom(modelId.ToByteArray(bigEndian: true)) });
        var written = await query.ResponseStream.ReadAllAsync().ToListAsync();
        Assert.Contains(written, r => new Guid(r.Entity.EntityId.Span, bigEndian: true) == levelId);
        var model = Assert.Single((await transport.GetDynamicAssets(project, None))!);
        Assert.Equal(modelId, model.ObjectId);
        // Publishing on top of version 0 leaves the model at version 1.
        Assert.Equal(1, model.ChangesetVersion);
        Assert.Equal("Ann Lee", model.ModifiedByUser!.DisplayName);
    }

    [Fact]
    public async Task ImportingAndSyncingDownAModel()
    {
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex2);
        var transport = Get<ITransport>();
        var project = (await transport.CreateProject("Design", null, null, None))!;
        var (modelId, first, second) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        await PublishLevelAsync(project, modelId, first, "Level 1", version: 0);
        // The second publish builds on version 1, the version the first publish produced.
        await PublishLevelAsync(project, modelId, second, "Level 2", version: 1);

        var bridge = new RecordingBridge();
        var progress = new ProgressReporter();
        var reports = new List<IProgress>();
        progress.Subscribe(reports.Add);
        // Imports the model into a new target model; the bridge records each entity import request
        // and the reporter each progress report.
        await Get<SyncCoordinator>().Import(new SyncOptions(modelId, DesignAppTargetModel.New, progress, bridge, new DesignAppImportContext()), None);

        Assert.IsType<ImportFinished>(reports.Last());
        Assert.Contains(bridge.Requests, r => r.Kind == EntityImportKind.Level && r.Key.EntityId == second);
        // Asked for changes from version 1, the transport returns exactly one level, the one named
        // Level 2.
        var changes = await transport.GetModelChanges(project, modelId, 1, null, None);
        Assert.Equal("Level 2", Assert.IsType<DomainLevel>(Assert.Single(changes, c => c is DomainLevel)).Name);
        var scene = await transport.GetFlatSceneState(project, modelId, true, true, None);
        // The flat scene state holds both levels. The names are sorted because scene order is not
        // part of the check.
        Assert.Equal(["Level 1", "Level 2"], scene.OfType<DomainLevel>().Select(l => l.Name).Order());
    }

    [Fact]
    public async Task ImportingAModelBringsInTheEntityItPlacesFromAnotherModelWithItsParent()
    {
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex2);
        var project = (await Get<ITransport>().CreateProject("Design", null, null, None))!;
        var (hostId, linkedId, parentId, memberId) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // The instance component points at memberId in the linked model at version 1. A model's
        // first changeset produces version 1, as the notification test asserts.
        var instance = GrpcRelationshipFactory.CreateSameModelInstance(memberId);
        instance.Model = new Zalsavex.Extension.V1.ModelReference { ModelId = Bytes(linkedId), ModelVersion = 1 };
        // The member component names parentId as the member's parent, so the import has to follow
        // it from the member to another entity of the linked model.
        var member = new Entity { EntityId = Bytes(memberId), Components = { new Component { TypeTag = ComponentTypeTags.Member, Value = GrpcRelationshipFactory.CreateMember(parentId).ToByteString() } } };
        var placement = new Entity { EntityId = Bytes(Guid.NewGuid()), Components = { new Component { TypeTag = ComponentTypeTags.Instance, Value = instance.ToByteString() } } };
        var persistence = await session.PersistenceAsync(Ann);
        var projectId = Bytes(project.ProjectGuid!.Value);
        // The linked model is written before the host, which gives it version 1 holding the parent
        // entity and the member.
        await persistence.ApplyChangesetAsync(new Changeset { ProjectId = projectId, ModelId = Bytes(linkedId), Changes = { new Entity { EntityId = Bytes(parentId) }, member } });
        await persistence.ApplyChangesetAsync(new Changeset { ProjectId = projectId, ModelId = Bytes(hostId), Changes = { placement } });

        var bridge = new RecordingBridge();
        await Get<SyncCoordinator>().Import(new SyncOptions(hostId, DesignAppTargetModel.New, new ProgressReporter(), bridge, new DesignAppImportContext()), None);

        // Both the parent and the member from the linked model are among the import requests,
        // although the host model holds only the placement.
        Assert.Contains(bridge.Requests, r => r.Key.EntityId == parentId);
        Assert.Contains(bridge.Requests, r => r.Key.EntityId == memberId);
    }

    [Fact]
    public async Task CommentsAreCreatedListedRepliedToAndDeleted()
    {
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex1);
        var transport = Get<ITransport>();
        var project = (await transport.CreateProject("Review", await OrganizationIdAsync(), null, None))!;
        var assetId = Guid.NewGuid();
        var comment = new DomainComment { ObjectId = Guid.NewGuid(), Content = "Check this beam", TargetPoint = new DomainPoint3D(1, 2, 3) };
        // ParentObjectId makes this a reply rather than a top-level comment on the asset.
        var reply = new DomainComment { ObjectId = Guid.NewGuid(), ParentObjectId = comment.ObjectId, Content = "Fixed" };

        await transport.CreateComment(comment, project, assetId, null, None);
        await transport.CreateComment(reply, project, assetId, null, None);

        // Only the top-level comment is listed for the asset; the reply is reached through
        // GetCommentReplies.
        var listed = Assert.Single(await transport.GetAssetComments(project, assetId, None));
        Assert.Equal("Check this beam", listed.Content);
        // CreatedBy is the signed-in user's display name; the comment that was sent did not set
        // it.
        Assert.Equal("Ann Lee", listed.CreatedBy);
        Assert.Equal("Fixed", Assert.Single(await transport.GetCommentReplies(comment.ObjectId, project, None)).Content);
        Assert.Single((await transport.GetCommentsWithRelations(project, assetId, [comment.ObjectId], None)).Comments);

        await transport.DeleteComment(reply, project, assetId, None);
        // Deleting the reply leaves the parent comment without replies.
        Assert.Empty(await transport.GetCommentReplies(comment.ObjectId, project, None));
    }

    [Fact]
    public async Task AnotherClientsChangesReachSubscribersOnTheHubAndTheWebSocket()
    {
        // Backend 1: a comment written by another client arrives through the SignalR hub.
        long projectId;
        await using (var session = await StartAsync(ZalsavexBackendVersion.Zalsavex1))
        {
            var project = await SharedProjectAsync(session);
            projectId = project.ProjectId;
            var notifications = Get<IBackendNotificationService>();
            await notifications.StartAsync();
            var received = new TaskCompletionSource<DomainComment>();
            // TrySetResult keeps the first comment and ignores later ones, since
            // UntilReceivedAsync may send the change more than once.
            using var token = notifications.SubscribeToProjectCommentUpdates(project, (_, c) => received.TrySetResult(c));
            // Subscribing does not wait for the connection, so the test polls State before any
            // change is made.
            await WaitForAsync(() => notifications.State == Notifications.NotificationsClientState.Connected);

            // HTTP client signed in as the second user, who SharedProjectAsync added to the
            // project as editor.
            using var bob = await session.ClientAsync(Bob);
            var comment = await UntilReceivedAsync(received, async () =>
            {
                // Posted as raw JSON to the REST changeset endpoint, with a new asset id and
                // changeset id on each attempt, not through the plug-in's transport.
                var sent = new JsonObject { ["almetiaObjectType"] = 5, ["almetiaObjectId"] = Guid.NewGuid().ToString(), ["content"] = "From Bob" };
                var response = await bob.PostAsJsonAsync($"/v1/projects/{projectId}/assets/{Guid.NewGuid()}/changesets",
                    new JsonObject { ["changesetId"] = Guid.NewGuid().ToString(), ["changes"] = new JsonArray(new JsonObject { ["almetiaObject"] = sent, ["changeType"] = 1 }) });
                response.EnsureSuccessStatusCode();
            });

            Assert.Equal("From Bob", comment.Content);
        }

        // Backend 2: a model another client writes arrives through the notification web socket.
        await using (var session = await StartAsync(ZalsavexBackendVersion.Zalsavex2))
        {
            var project = await SharedProjectAsync(session);
            var notifications = Get<IBackendNotificationService>();
            await notifications.StartAsync();
            var received = new TaskCompletionSource<ModelsChange>();
            using var token = notifications.SubscribeToProjectModelsChanges(project, r => received.TrySetResult(r));
            await WaitForAsync(() => notifications.State == Notifications.NotificationsClientState.Connected);

            var persistence = await session.PersistenceAsync(Bob);
            // Collects every model id written, since the subscriber may receive the change from
            // any attempt.
            var written = new List<Guid>();
            var change = await UntilReceivedAsync(received, async () =>
            {
                // A new model id on each attempt, so every attempt adds a model.
                var modelId = Guid.NewGuid();
                var entity = new Entity { EntityId = ByteString.CopyFrom(Guid.NewGuid().ToByteArray(bigEndian: true)) };
                entity.Components.Add(new Component { TypeTag = 1, Value = ByteString.CopyFromUtf8("x") });
                var response = await persistence.ApplyChangesetAsync(new Changeset
                {
                    ProjectId = ByteString.CopyFrom(project.ProjectGuid!.Value.ToByteArray(bigEndian: true)),
                    ModelId = ByteString.CopyFrom(modelId.ToByteArray(bigEndian: true)),
                    Changes = { entity },
                });
                // Each attempt writes the first changeset of a new model, which comes back as
                // version 1.
                Assert.Equal(1, response.ChangesetVersion);
                written.Add(modelId);
            });

            Assert.Equal(ModelsChangeType.Added, change.Type);
            Assert.Contains(change.ModelId, written);
        }
    }

    [Fact]
    public async Task ASubscriberKeepsReceivingAfterARefreshStopsAndStartsTheConnection()
    {
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex2);
        var project = await SharedProjectAsync(session);
        var notifications = Get<IBackendNotificationService>();
        await notifications.StartAsync();
        var received = new TaskCompletionSource<ModelsChange>();
        using var token = notifications.SubscribeToProjectModelsChanges(project, r => received.TrySetResult(r));
        await WaitForAsync(() => notifications.State == Notifications.NotificationsClientState.Connected);

        // What a connection refresh does with a started client.
        await notifications.StopAsync();
        await notifications.StartAsync();

        var persistence = await session.PersistenceAsync(Bob);
        var change = await UntilReceivedAsync(received, async () =>
        {
            var entity = new Entity { EntityId = Bytes(Guid.NewGuid()) };
            entity.Components.Add(new Component { TypeTag = 1, Value = ByteString.CopyFromUtf8("x") });
            await persistence.ApplyChangesetAsync(new Changeset { ProjectId = Bytes(project.ProjectGuid!.Value), ModelId = Bytes(Guid.NewGuid()), Changes = { entity } });
        });

        Assert.Equal(ModelsChangeType.Added, change.Type);
    }

    [Fact]
    public async Task HubCallbacksRegisteredBeforeTheStartReceiveEvents()
    {
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex1);
        var project = await SharedProjectAsync(session);
        // The client is built directly instead of resolved through Get, so the subscription can be
        // registered before StartAsync. It is disposed in the finally block.
        var client = new Notifications.ZalsavexV1NotificationsClient(Options.CurrentValue.DataServiceHub, Get<IAuthFlow>());
        var received = new TaskCompletionSource<DomainComment>();
        // Registered before the connection starts; the comment below must still arrive.
        await client.SubscribeProjectCommentUpdatesAsync(project, (_, c) => received.TrySetResult(c), None);
        try
        {
            await client.StartAsync(None);

            using var bob = await session.ClientAsync(Bob);
            var comment = await UntilReceivedAsync(received, async () =>
            {
                var sent = new JsonObject { ["almetiaObjectType"] = 5, ["almetiaObjectId"] = Guid.NewGuid().ToString(), ["content"] = "Early" };
                var response = await bob.PostAsJsonAsync($"/v1/projects/{project.ProjectId}/assets/{Guid.NewGuid()}/changesets",
                    new JsonObject { ["changesetId"] = Guid.NewGuid().ToString(), ["changes"] = new JsonArray(new JsonObject { ["almetiaObject"] = sent, ["changeType"] = 1 }) });
                response.EnsureSuccessStatusCode();
            });

            Assert.Equal("Early", comment.Content);
        }
        finally
        {
            await client.DisposeAsync();
        }
    }

    [Fact]
    public async Task UserSettingsSyncUpdateCheckAndBackendSwitch()
    {
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex1);
        var organizationId = Guid.NewGuid();
        var settings = Get<IUserSettingsSyncManager>();
        settings.Start();
        settings.UpdateOrganizationId(organizationId);
        // The backend copy of the setting is polled until it returns the new organization id. Stop
        // is called only after that.
        await WaitForAsync(async () => await settings.FetchLatestOrganizationIdAsync(None) == organizationId);
        settings.Stop();

        // Writes the release feed into the session folder: a full 1.4.0 package and a delta 1.5.0
        // package.
        File.WriteAllText(Path.Combine(session.Folder, "releases", "releases.win.json"),
            """{"Assets":[{"PackageId":"ZalsavexPlugins","Version":"1.4.0","Type":"Full","FileName":"ZalsavexPlugins-1.4.0-full.nupkg"},{"PackageId":"ZalsavexPlugins","Version":"1.5.0","Type":"Delta","FileName":"ZalsavexPlugins-1.5.0-delta.nupkg"}]}""");
        using var checker = new UpdateChecker(Options.CurrentValue.InstallerReleasesRepositoryUrl, new Version(1, 2, 3), session.Folder, NullLogger.Instance);
        // With 1.2.3 installed, the checker answers 1.4.0, the full package, rather than the
        // higher 1.5.0, which is listed as Delta.
        Assert.Equal(new Version(1, 4, 0), await checker.CheckForUpdatesAsync(skipCleanup: true));

        // The switch rewrites the settings file. Reloading the configuration root makes the
        // options monitor's CurrentValue reflect the new file.
        Get<BackendSwitchService>().Apply();
        ((IConfigurationRoot)Get<IConfiguration>()).Reload();

        Assert.True(Options.CurrentValue.IsZalsavex2);
        // The settings file's Core section holds the values the switch wrote.
        var core = JsonNode.Parse(File.ReadAllText(session.SettingsPath))!["Core"]!;
        Assert.Equal(800, core["MaxRequestSizeInMB"]!.GetValue<int>());
        Assert.False(core["InstanceProperties"]!.GetValue<bool>());
    }

    [Fact]
    public async Task RequestsWithAWrongTokenAreRefused()
    {
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex2);
        var credentials = Get<IUserCredentialsProvider>().GetUserCredentials()!;
        // Same claims and lifetime, signed with another key.
        var parts = credentials.AccessToken!.Split('.');
        // Keeps the header and payload segments and replaces the signature with a base64url string
        // of 32 bytes. Padding is trimmed and '+' and '/' become '-' and '_', the alphabet JWT
        // segments use.
        var forged = parts[0] + "." + parts[1] + "." + Convert.ToBase64String(new byte[32]).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Get<IUserCredentialsService>().SetCurrent(new UserCredentials { AccessToken = forged, Email = credentials.Email, PoolId = credentials.PoolId });

        // Both paths refuse the token: the REST transport with HTTP 401, and the gRPC read client
        // with Unauthenticated.
        var rest = await Assert.ThrowsAsync<HttpStatusRequestException>(() => Get<ITransport>().GetUser(None));
        Assert.Equal(HttpStatusCode.Unauthorized, rest.StatusCode);
        var grpc = await Assert.ThrowsAsync<RpcException>(() => Get<PersistenceGrpcClientProvider>().GetReadClient()
            .ListModelsAsync(new ListModelsRequest { ProjectId = ByteString.CopyFrom(new byte[16]) }).ResponseAsync);
        Assert.Equal(StatusCode.Unauthenticated, grpc.StatusCode);
    }

    [Fact]
    public async Task AConcurrentUpdateIsAnsweredWithTheConcurrentEntityUpdateError()
    {
        await using var session = await StartAsync(ZalsavexBackendVersion.Zalsavex2);
        var project = (await Get<ITransport>().CreateProject("Design", null, null, None))!;
        var (modelId, levelId) = (Guid.NewGuid(), Guid.NewGuid());
        await PublishLevelAsync(project, modelId, levelId, "Level 1", version: 0);
        // Renaming the same level on top of version 1 moves the model to version 2.
        await PublishLevelAsync(project, modelId, levelId, "Level 1 renamed", version: 1);

        // Based on version 1, but the level changed in version 2.
        var stale = await Assert.ThrowsAsync<ChangesetResponseErrorException>(() => PublishLevelAsync(project, modelId, levelId, "Level one", version: 1));
        // The refusal names the cause in its message.
        Assert.Contains("out of date", stale.Message);
    }

    /// <summary>
    /// Resolved on every access, so reads after a configuration reload see the new values.
    /// </summary>
    private static IOptionsMonitor<CorePluginOptions> Options => Get<IOptionsMonitor<CorePluginOptions>>();

    /// <summary>
    /// Publishes a model holding one level. The model's ChangesetVersion is the version the publish
    /// builds on; a base older than the model's current version is refused, as the concurrency test
    /// shows.
    /// </summary>
    private static Task<Streaming.Results.PublishResult> PublishLevelAsync(DomainProject project, Guid modelId, Guid levelId, string name, int version)
    {
        var model = new DomainThreeDModelDynamicAsset { ObjectId = modelId, Name = "Tower", IsModel = true, ChangesetVersion = version };
        var level = new DomainLevel { ObjectId = levelId, ParentObjectId = modelId, Name = name, ElevationMeters = 3 };
        // The MeshConversion only starts the job: FixedConverter accepts it and returns the model
        // and the level whatever is pending.
        return new DefaultStreamTask(project, modelId, ConversionType.General, [new MeshConversion()],
            new DesignAppConverter([new FixedConverter(model, level)]), new StreamProgressReporter(), Get<ITransport>(),
            Get<IS3Transport>(), Options.CurrentValue, NullLogger.Instance, None).Start();
    }

    /// <summary>
    /// Big-endian GUID bytes, the order both the gRPC requests and the read-back in these tests
    /// use.
    /// </summary>
    private static ByteString Bytes(Guid id) => ByteString.CopyFrom(id.ToByteArray(bigEndian: true));

    private static async Task<Guid> OrganizationIdAsync()
    {
        var transport = Get<ITransport>();
        // The signed-in user's first organization; a fresh session has one.
        return (await transport.GetOrganizations((await transport.GetUser(None))!.UserId, None)).First().OrganizationId;
    }

    /// <summary>A project of Ann's that Bob may edit too.</summary>
    private static async Task<DomainProject> SharedProjectAsync(BackendSession session)
    {
        var transport = Get<ITransport>();
        var project = (await transport.CreateProject("Shared", await OrganizationIdAsync(), null, None))!;
        using var bob = await session.ClientAsync(Bob);
        // Reads the second user's id from the user endpoint, so that user can be added to the
        // project as editor.
        var bobId = (await bob.GetFromJsonAsync<JsonObject>("/v1/user"))!["userGuid"]!.GetValue<Guid>();
        await transport.AddUserToProject(bobId, project, Enums.ProjectRole.Editor, None);
        return project;
    }

    /// <summary>Repeats another client's change until a subscriber has it: the subscription reaches the server a
    /// moment after the connection.</summary>
    private static async Task<T> UntilReceivedAsync<T>(TaskCompletionSource<T> received, Func<Task> change)
    {
        // At most 20 attempts, each sending the change and then waiting up to one second for the
        // subscriber. For example, if the subscription is ready by the third change, the loop
        // stops after three attempts. Because a change may be sent several times, callers must
        // tolerate duplicates.
        for (var attempt = 0; attempt < 20 && !received.Task.IsCompleted; attempt++)
        {
            await change();
            await Task.WhenAny(received.Task, Task.Delay(1000));
        }

        // Allows one more second; if nothing has arrived by then, WaitAsync throws
        // TimeoutException and the test fails.
        return await received.Task.WaitAsync(TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Wraps a synchronous condition for the async overload.
    /// </summary>
    private static Task WaitForAsync(Func<bool> condition) => WaitForAsync(() => Task.FromResult(condition()));

    private static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        // Polls every 100 ms for up to 20 seconds. The condition is evaluated before the deadline
        // is checked, so a condition that holds at once returns without waiting.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition was not met in time.");
            await Task.Delay(100);
        }
    }

    // What a host's converters do: a pending object of the design app becomes domain objects.
    private sealed class MeshConversion() : PendingConversionBase("mesh-1", "Mesh", DomainChangeType.Create)
    {
        public override bool IsDesignAppObject => true;
    }

    private sealed class MeshConverter(Guid meshId, Guid assetId) : IObjectConverter
    {
        /// <summary>
        /// Accepts only MeshConversion, so the FileConversion in the same job is left to the other
        /// converter.
        /// </summary>
        public bool CanConvert(IPendingConversion pendingConversion) => pendingConversion is MeshConversion;

        public IConversionResult Convert(IPendingConversion pendingConversion)
        {
            var mesh = new DomainMesh { ObjectId = meshId, ParentObjectId = assetId, Name = "Box", Vertices = [0, 0, 0, 1, 0, 0, 0, 1, 0], Faces = [3, 0, 1, 2] };
            // The artifact shares the mesh's ObjectId, which is what the publishing test finds
            // under objectId in the stored changeset.
            var box = new DomainArtifact { ObjectId = meshId, ArtifactType = 3, Data = new { min = new[] { 0, 0, 0 }, max = new[] { 1, 1, 0 } } };
            // Keeps the pending conversion's OrderNumber and attaches the artifact alongside the
            // mesh.
            return new ConversionResult(pendingConversion.OrderNumber, new DomainObjects(mesh), true, DomainChangeType.Create, [box]);
        }
    }

    private sealed class FixedConverter(params DomainObject[] objects) : IObjectConverter
    {
        /// <summary>
        /// Accepts every pending conversion, so each one yields the same fixed objects.
        /// </summary>
        public bool CanConvert(IPendingConversion pendingConversion) => true;

        public IConversionResult Convert(IPendingConversion pendingConversion) =>
            new ConversionResult(pendingConversion.OrderNumber, new DomainObjects(objects), true, pendingConversion.ChangeType);
    }

    // What a host's import bridge does: records what it is asked to create.
    private sealed class RecordingBridge : IDesignAppBridge
    {
        public List<EntityImportRequest> Requests { get; } = [];

        public Guid GetDocumentId() => Guid.Empty;

        public IEnumerable<DesignAppEntityReference> GetEntities() => [];

        public Task<IReadOnlyList<DesignAppEntityReference>> ImportEntities(IReadOnlyList<EntityImportRequest> requests, CancellationToken cancellationToken)
        {
            // Keeps every request for the assertions.
            Requests.AddRange(requests);
            // Answers with one reference per request, in request order, each wrapping the
            // requested entity.
            return Task.FromResult<IReadOnlyList<DesignAppEntityReference>>(requests.Select(r => (DesignAppEntityReference)new Imported(r.Entity)).ToList());
        }

        private sealed class Imported(Entity entity) : DesignAppEntityReference(entity);
    }
}
