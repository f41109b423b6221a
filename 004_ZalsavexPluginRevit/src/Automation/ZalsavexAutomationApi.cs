/*
 * Exposes sign-in and publishing of Revit documents to outside callers through
 * IZalsavexAutomationApi. Login runs a Cognito SRP sign-in for the pool of the current
 * environment, stores the refresh token, then hands over to the plug-in's auth flow. PublishAsync
 * picks a document and resolves or creates the target project. It then branches to a 2D sheet-set
 * publish or a 3D view publish, each of which builds a stream task from the injected services and
 * turns its outcome into a ZalsavexPublishResult. The synchronous Publish and Login pump the
 * current thread's dispatcher while they wait, and one stopwatch runs through the publish path and
 * is stopped at every exit to report elapsed time.
 */
using System.Threading;
using System.Windows.Threading;
using System.Diagnostics;
using Autodesk.Revit.DB.Visual;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.AccountManagement.Common;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Streaming;
using Zalsavex.Plugin.Revit.Api;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.Resources;
using Zalsavex.Plugin.Revit.Snapshot;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Zalsavex.Plugin.Revit.Transactions;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Resources;
using Amazon;
using Amazon.CognitoIdentityProvider;
using Amazon.Extensions.CognitoAuthentication;
using Amazon.Runtime;

namespace Zalsavex.Plugin.Revit.Automation
{
    /// <summary>
    /// Dependencies arrive through the primary constructor and are kept in readonly fields. The
    /// service provider is used during each publish to resolve per-manager loggers and the add-in
    /// content locator, so those are fetched anew on every publish rather than at construction.
    /// </summary>
    internal class ZalsavexAutomationApi(SheetPublishingService sheetPublishingService,
                                      RevitTransactionsService transactionsService,
                                      DesignAppConverter designAppConverter,
                                      GeometryPublishingService geometryPublishingService,
                                      IUserCredentialsProvider userCredentialsProvider,
                                      ITransport transport,
                                      IAuthFlow authFlow,
                                      IOptionsMonitor<CorePluginOptions> optionsMonitor,
                                      IServiceProvider serviceProvider,
                                      ILogger<ZalsavexAutomationApi> logger) : IZalsavexAutomationApi
    {
        private readonly GeometryPublishingService _geometryPublishingService = geometryPublishingService;
        private readonly SheetPublishingService _sheetPublishingService = sheetPublishingService;
        private readonly RevitTransactionsService _transactionsService = transactionsService;
        private readonly DesignAppConverter _designAppConverter = designAppConverter;
        private readonly IUserCredentialsProvider _userCredentialsProvider =
            userCredentialsProvider;
        private readonly ITransport _transport = transport;
        private readonly IAuthFlow _authFlow = authFlow;
        private readonly IOptionsMonitor<CorePluginOptions> _optionsMonitor =
            optionsMonitor;
        private readonly IServiceProvider _serviceProvider = serviceProvider;
        private readonly ILogger _logger = logger;

        /// <summary>
        /// Reads the provider's logged-in flag. Any exception while reading it is logged and
        /// reported as not authenticated instead of being propagated.
        /// </summary>
        public bool IsUserAuthenticated()
        {
            try
            {
                bool isAuthenticated = _userCredentialsProvider.IsUserLoggedIn;
                _logger.LogInformation("User authentication status: {IsAuthenticated}.", isAuthenticated);
                return isAuthenticated;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check user authentication status.");
                return false;
            }
        }

        /// <summary>
        /// Returns true without signing in again when the provider already reports a user.
        /// Otherwise it signs in against the user pool for the current EnvMode and returns false
        /// when the SRP exchange throws or ends in a challenge. On success the result is whatever
        /// the provider reports after the auth flow has run.
        /// </summary>
        public bool Login(string username, string password)
        {
            if (_userCredentialsProvider.IsUserLoggedIn)
            {
                _logger.LogInformation("User already logged id.");
                return true;
            }

            _logger.LogInformation("Starting login.");

            // Read from the options monitor on every call, so a changed environment setting takes
            // effect on the next login.
            var envMode = _optionsMonitor.CurrentValue.EnvMode;

            // Local and Development share one pool. Any other EnvMode throws KeyNotFoundException
            // here, outside the try block, so the exception reaches the caller instead of being
            // turned into false.
            var poolConfig = envMode switch
            {
                EnvMode.Local => new { PoolId = "us-east-2_DEVELOPMENT_POOL_ID", ClientId = "DEVELOPMENT_CLIENT_ID" },
                EnvMode.Development => new { PoolId = "us-east-2_DEVELOPMENT_POOL_ID", ClientId = "DEVELOPMENT_CLIENT_ID" },
                EnvMode.Production => new { PoolId = "us-east-2_PRODUCTION_POOL_ID", ClientId = "PRODUCTION_CLIENT_ID" },
                _ => throw new KeyNotFoundException($"No user pool configured for environment {envMode}."),
            };

            var poolId = poolConfig.PoolId;
            var clientId = poolConfig.ClientId;

            Auth.Auth.ConfigureAwsSdk();

            // The region is the part of the pool ID before its first underscore, because Cognito
            // pool IDs start with their region name. Anonymous AWS credentials are enough because
            // the SRP exchange itself authenticates the user.
            var cognitoClient = new AmazonCognitoIdentityProviderClient(
                new AnonymousAWSCredentials(),
                RegionEndpoint.GetBySystemName(poolId.Split('_')[0]));

            // The pool and the user are both created without a client secret.
            CognitoUserPool userPool = new CognitoUserPool(
                poolId,
                clientId,
                cognitoClient,
                null);

            CognitoUser user = new CognitoUser(
                username,
                clientId,
                userPool,
                cognitoClient);

            InitiateSrpAuthRequest authRequest = new InitiateSrpAuthRequest
            {
                Password = password,
            };

            string? refreshToken;
            try
            {
                // The async SRP exchange is run to completion on this thread, and only the refresh
                // token is kept. A null response or a null authentication result yields null,
                // which is handled below as an unfinished login.
                refreshToken = AsyncHelper.RunSync(async () =>
                {
                    AuthFlowResponse authResponse = await user.StartWithSrpAuthAsync(authRequest).ConfigureAwait(false);
                    return authResponse?.AuthenticationResult?.RefreshToken;
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Login failed.");
                return false;
            }

            // A null token without an exception means Cognito answered with a challenge instead of
            // tokens, so no credentials are stored.
            if (refreshToken is null)
            {
                _logger.LogWarning("Login did not complete: an additional challenge is required.");
                return false;
            }

            // Display name and email are left empty because only the token and the pool identity
            // are known at this point.
            UserCredentials credentials = new UserCredentials
            {
                RefreshToken = refreshToken,
                ClientId = clientId,
                PoolId = poolId,
                UserDisplayName = string.Empty,
                Email = string.Empty,
            };

            // The credentials are stored encrypted before the auth flow below is started.
            UserCredentialsHelper.SaveAndEncrypt(credentials);

            // The flow's task is awaited by pumping this thread's dispatcher at Background
            // priority and sleeping 1 ms per round. This lets queued dispatcher work, including
            // continuations posted back to this thread, keep running instead of blocking on the
            // task. The task's own outcome is not inspected; the return value comes from the
            // provider.
            var loginTask = _authFlow.SafeLogin(loginWithBrowser: false);
            _ = loginTask.ConfigureAwait(false);
            while (!loginTask.IsCompleted)
            {
                Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                Thread.Sleep(1);
            }

            return _userCredentialsProvider.IsUserLoggedIn;
        }

        /// <summary>
        /// Synchronous wrapper over PublishAsync that uses the same dispatcher-pumping wait as
        /// Login. PublishAsync catches its exceptions and returns a failure result, so reading
        /// Result here yields that result rather than throwing for those errors.
        /// </summary>
        public ZalsavexPublishResult Publish(ZalsavexPublishOptions options, CancellationToken cancellationToken = default)
        {
            var publishTask = PublishAsync(options, cancellationToken);
            while (!publishTask.IsCompleted)
            {
                Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                Thread.Sleep(1);
            }

            return publishTask.Result;
        }

        public async Task<ZalsavexPublishResult> PublishAsync(ZalsavexPublishOptions options, CancellationToken cancellationToken = default)
        {
            // Started once here and passed into Publish2D and Publish3D, so the reported time
            // covers document selection, project resolution and publishing.
            Stopwatch publishStopwatch = Stopwatch.StartNew();

            try
            {
                var activeDocument = options.Document;

                // A missing or no longer valid document falls back to the first document in the
                // application's collection, which need not be the active one. Before that, the
                // code waits up to 30 seconds for any document to be open.
                if (activeDocument is null || !activeDocument.IsValidObject)
                {
                    _logger.LogInformation("No Revit document in options. The first Revit document will be used (not active).");

                    // Cancellation during the wait is thrown out of WaitForDocument and reported
                    // by the catch below as "Publish cancelled".
                    if (!WaitForDocument(TimeSpan.FromSeconds(30), cancellationToken))
                    {
                        publishStopwatch.Stop();
                        return ZalsavexPublishResult.Failure("Document is not opened during 30s.", publishStopwatch.Elapsed, cancellationToken.IsCancellationRequested, false);
                    }

                    foreach (Autodesk.Revit.DB.Document document in RevitContext.Application.Documents)
                    {
                        activeDocument = document;
                        break;
                    }
                }

                if (activeDocument is null)
                {
                    publishStopwatch.Stop();
                    return ZalsavexPublishResult.Failure("No active Revit document", publishStopwatch.Elapsed, false, false);
                }

                _logger.LogInformation("Selected document for publishing: {DocumentTitle} {DocumentPath}", activeDocument.Title, activeDocument.PathName);
                
                // Checked after document selection, so a missing organization ID still goes
                // through the document wait first.
                if (options.OrganizationId == Guid.Empty)
                {
                    publishStopwatch.Stop();
                    return ZalsavexPublishResult.Failure("Organization ID unset.", publishStopwatch.Elapsed, false, false);
                }

                // A ProjectId of zero or below triggers a lookup by name within the organization.
                // The first project whose name matches exactly (ordinal and case-sensitive) is
                // used; otherwise a new project is created on the given board.
                if (options.ProjectId <= 0)
                {
                    _logger.LogInformation("The project ID unset. Checking by name.");

                    if (string.IsNullOrWhiteSpace(options.ProjectName))
                    {
                        publishStopwatch.Stop();
                        return ZalsavexPublishResult.Failure("Project ID or name unset.", publishStopwatch.Elapsed, false, false);
                    }

                    DomainProject? projectForPublishing = null;
                  
                    IEnumerable<DomainProject>? organizationProjects = await _transport.GetOrganizationProjects(options.OrganizationId, false, cancellationToken);

                    // A null project list is treated like no match, so it also leads to creating
                    // the project.
                    if (organizationProjects is not null)
                    {
                        var existingProject = organizationProjects.FirstOrDefault(p => p.ProjectName.Equals(options.ProjectName, StringComparison.Ordinal));

                        if (existingProject is not null)
                        {
                            _logger.LogInformation("Project {ProjectName} exists, ID {ProjectId}. Using for publishing.", existingProject.ProjectName, existingProject.ProjectId);
                            projectForPublishing = existingProject;
                        }
                    }

                    //// create project if not found.
                    if (projectForPublishing is null)
                    {
                        _logger.LogInformation("Project {ProjectName} does not exists. Creating new.", options.ProjectName);

                        DomainProject? createdProject = await _transport.CreateProject(
                            options.ProjectName,
                            options.OrganizationId,
                            options.BoardId,
                            cancellationToken);

                        if (createdProject is null)
                        {
                            publishStopwatch.Stop();
                            return ZalsavexPublishResult.Failure("Failed to create a new project. ", publishStopwatch.Elapsed, false, false);
                        }

                        projectForPublishing = createdProject;
                    }

                    // The ID is written back into the caller's options object, so a later call
                    // with the same options skips the lookup.
                    options.ProjectId = projectForPublishing.ProjectId;
                }

                ZalsavexPublishResult result;

                if (options.Is2d)
                {
                    result = await Publish2D(activeDocument, options, publishStopwatch, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    result = await Publish3D(activeDocument, options, publishStopwatch, cancellationToken).ConfigureAwait(false);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from any step end up here, including cancellation raised by the
                // ThrowIfCancellationRequested calls. The message is "Publish cancelled" only when
                // an OperationCanceledException coincides with a cancelled token; any other
                // exception surfaces its own message.
                publishStopwatch.Stop();
                string message = ex is OperationCanceledException && cancellationToken.IsCancellationRequested
                    ? "Publish cancelled"
                    : ex.Message;
                return ZalsavexPublishResult.Failure(message, publishStopwatch.Elapsed, isCancelled: cancellationToken.IsCancellationRequested, alreadyShown: false);
            }
        }

        /// <summary>
        /// Publishes the sheets of the named sheet set. It makes sure the set exists and is
        /// selected, rebuilds the asset's earlier sheet snapshot from the server, then creates and
        /// runs a sheet stream task. A success or a nothing-to-publish result both count as success
        /// and report the stream task's asset ID.
        /// </summary>
        private async Task<ZalsavexPublishResult> Publish2D(
            Autodesk.Revit.DB.Document document,
            ZalsavexPublishOptions options,
            Stopwatch publishStopwatch,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Checked before any manager is built.
            if (string.IsNullOrEmpty(options.SheetSetName))
            {
                publishStopwatch.Stop();
                return ZalsavexPublishResult.Failure("Unset Sheet Set name.", publishStopwatch.Elapsed, false, false);
            }
            
            _logger.LogInformation("Preparing publishing view.");

            StreamProgressReporter progressReporter = new StreamProgressReporter(_logger);
            SheetAssets sheets = new SheetAssets();

            // Fingerprint checking is on while the snapshot is rebuilt. The same options object is
            // then switched off before it is handed to the publish task.
            FingerprintValidationOptions fingerprintOptions = new FingerprintValidationOptions(
                true,
                FingerprintHelper.GetFingerprint());

            // Comments stay hidden during this publish because the nested source reports both
            // visibility flags as false.
            CommentsVisibilitySource commentsVisibilitySource = new CommentsVisibilitySource();
            var commentsRepository = new RevitCommentsRepository();
            var contentLocator = _serviceProvider.GetRequiredService<RevitAddinContentLocator>();
            var commentGraphicsManager = new RevitCommentGraphicsManager(document, commentsVisibilitySource, commentsRepository, contentLocator);
            var sheetSetManager = new SheetSetManager(
                document,
                _transactionsService,
                _serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SheetSetManager>>());

            // The print service is probed only when no sheet set with that name exists yet; an
            // existing set is used without that check.
            if (!sheetSetManager.GetSheetSets().Any(set => set.Name == options.SheetSetName) &&
                !sheetSetManager.TryEnsurePrintAvailable())
            {
                publishStopwatch.Stop();
                return ZalsavexPublishResult.Failure(
                    UIStrings.UserMessage_PrintServiceUnavailable,
                    publishStopwatch.Elapsed,
                    false,
                    false);
            }

            sheetSetManager.CreateAndSetSheetSet(options.SheetSetName);

            // An empty selection is refused before anything is sent.
            if (!sheetSetManager.HasSelectedViews())
            {
                publishStopwatch.Stop();
                return ZalsavexPublishResult.Failure(
                    UIStrings.UserMessage_EmptySheetSet,
                    publishStopwatch.Elapsed,
                    false,
                    false);
            }

            var snapshotRebuilder = new RevitSheetsSnapshotRebuilder(_transport, fingerprintOptions, _serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RevitSheetsSnapshotRebuilder>>());
            // With Overwrite, the fixed clear options are passed through and come back carrying
            // the rebuilt flat scene state. Without it, the returned options set ClearAsset only
            // when no snapshot exists for the asset.
            AssetClearOptions? assetClearOptions = await ReconstructSheetSetSnapshot(
                snapshotRebuilder,
                sheets,
                options.AssetId,
                options.ProjectId,
                cancellationToken,
                options.Overwrite ? new AssetClearOptions(true, Enumerable.Empty<DomainObject>(), false) : null);
            fingerprintOptions.CheckFingerprints = false;
            
            // The namespace is Guid.Empty, and the project is a bare DomainProject that carries
            // only the resolved ID.
            var streamTask = await _sheetPublishingService.CreatePublishTask(
                document,
                targetAssetNamespace: Guid.Empty,
                project: new DomainProject { ProjectId = options.ProjectId },
                targetAssetId: options.AssetId,
                assetName: options.AssetName,
                sheets: sheets,
                progressReporter,
                commentGraphicsManager,
                _designAppConverter,
                sheetSetManager,
                fingerprintOptions,
                assetClearOptions,
                cancellationToken);

            PublishResult result = await streamTask.Start();

            if (result.IsSuccess || result.IsNothingToPublish)
            {
                publishStopwatch.Stop();
                return ZalsavexPublishResult.Success(publishStopwatch.Elapsed, options.ProjectId, options.BoardId, streamTask.AssetId);
            }

            publishStopwatch.Stop();
            // A failure is labelled cancelled only when the task reports cancellation and the
            // caller's token was cancelled. Otherwise the message is the task's exception message,
            // or a generic text when there is no exception.
            string message = result.IsCancelled && cancellationToken.IsCancellationRequested
                ? "Publish cancelled"
                : result.Exception?.Message ?? "Publish failed";
            return ZalsavexPublishResult.Failure(message, publishStopwatch.Elapsed, isCancelled: result.IsCancelled, alreadyShown: false);
        }

        /// <summary>
        /// Publishes the geometry seen through a dedicated publishing view, which the view manager
        /// finds or creates. Units are passed as feet with centimetres as the second unit, no items
        /// are preselected, and no repaint callback is given.
        /// </summary>
        private async Task<ZalsavexPublishResult> Publish3D(
            Autodesk.Revit.DB.Document document,
            ZalsavexPublishOptions options,
            Stopwatch publishStopwatch,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            _logger.LogInformation("Preparing publishing view.");

            var publishViewManager = new PublishViewManager(
                document,
                _transactionsService,
                _serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PublishViewManager>>());

            // When the view can be neither found nor created, the publish stops before any task is
            // made.
            if (!publishViewManager.GetOrCreatePublishingView())
            {
                _logger.LogError("Failed to create publishing view. Cannot proceed with 3D publish.");
                publishStopwatch.Stop();
                return ZalsavexPublishResult.Failure("Failed to create publishing view", publishStopwatch.Elapsed, false, false);
            }
            
            var view = publishViewManager.PublishingView;
            StreamProgressReporter progressReporter = new StreamProgressReporter(_logger);
            StreamTaskCreationResult publishTaskCreationResult = await _geometryPublishingService.CreatePublishTask(
                document,
                assetNamespace: null,
                options.ProjectId,
                options.AssetId,
                options.AssetName,
                view,
                new UnitSettings(Zalsavex.Plugin.Core.Models.Domain.DomainUnit.Feet, Zalsavex.Plugin.Core.Models.Domain.DomainUnit.Centimeter),
                progressReporter,
                selectedItemsInAllViews: [],
                cancellationToken,
                options.Overwrite,
                requestRepaintAction: null);

            // Fingerprint validation is turned off on the created task before it starts.
            publishTaskCreationResult.StreamTask.FingerprintValidationOptions = null;

            PublishResult result = await publishTaskCreationResult.StreamTask.Start();

            if (result.IsSuccess || result.IsNothingToPublish)
            {
                publishStopwatch.Stop();
                // The reported asset ID comes from the task's creation context, not from the
                // options.
                return ZalsavexPublishResult.Success(publishStopwatch.Elapsed, options.ProjectId, options.BoardId, publishTaskCreationResult.CreationContext.DocumentAssetId);
            }

            publishStopwatch.Stop();
            string message = result.IsCancelled && cancellationToken.IsCancellationRequested
                ? "Publish cancelled"
                : result.Exception?.Message ?? "Publish failed";
            return ZalsavexPublishResult.Failure(message, publishStopwatch.Elapsed, isCancelled: result.IsCancelled, alreadyShown: false);
        }

        /// <summary>
        /// Fills sheets from the asset's existing snapshot using the rebuilder, then decides how
        /// the asset is cleared. Any failure is logged and rethrown so that PublishAsync reports
        /// it. For example, with no overwrite options and no existing snapshot, ClearAsset becomes
        /// true; when a snapshot exists, it becomes false.
        /// </summary>
        private async Task<AssetClearOptions?> ReconstructSheetSetSnapshot(
            RevitSheetsSnapshotRebuilder snapshotRebuilder,
            SheetAssets sheets,
            Guid assetId,
            long projectId,
            CancellationToken cancellationToken,
            AssetClearOptions? overwriteAssetClearOptions = null)
        {
            var assetClearOptions = new AssetClearOptions();

            try
            {
                using (new TimeMeasurement("Snapshot reconstruction", _logger))
                {
                    var assetSnapshotExists = await snapshotRebuilder.Reconstruct(
                        null,
                        project: new DomainProject { ProjectId = projectId },
                        assetId: assetId,
                        sheets: sheets,
                        recreateSheets: false,
                        cancellationToken: cancellationToken);

                    // The caller's overwrite options take precedence over the snapshot check, but
                    // they still receive the rebuilt flat scene state.
                    if (overwriteAssetClearOptions is not null)
                    {
                        overwriteAssetClearOptions.FlatSceneState = snapshotRebuilder.FlatSceneState;
                        return overwriteAssetClearOptions;
                    }

                    assetClearOptions.ClearAsset = !assetSnapshotExists;
                    assetClearOptions.FlatSceneState = snapshotRebuilder.FlatSceneState;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Snapshot reconstruction failed.");
                throw;
            }

            return assetClearOptions;
        }

        // Waits for a document to exist.
        private static bool WaitForDocument(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // SpinUntil polls the predicate until it returns true or the timeout passes, and
            // returns false on timeout. Cancellation is thrown inside the predicate and escapes
            // because the filter excludes OperationCanceledException. Any other error while
            // reading the document list counts as "no document yet".
            return SpinWait.SpinUntil(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return !RevitContext.Application.Documents.IsEmpty;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    return false;
                }
            }, timeout);
        }

        /// <summary>
        /// Fixed visibility source for unattended publishing: comments are not shown, and
        /// EnsureCommentsVisible runs the continuation at once without changing anything. Both
        /// values are constant, so the class never raises its change events.
        /// </summary>
        private class CommentsVisibilitySource : ICommentsVisibilitySource
        {
            public bool ShowCommentsOnViews => false;

            public bool ShowResolvedComments => false;

            public event EventHandler<bool>? VisibilityChanged;
            public event EventHandler<bool>? ShowResolvedCommentsChanged;

            public void EnsureCommentsVisible(Action continuation)
            {
                continuation();
            }
        }
    }
}
