/*
 * Lets an automation caller inside Revit log in and publish without the interactive UI. Login runs
 * an SRP sign-in against an Amazon Cognito user pool, saves the encrypted refresh token, then runs
 * the auth flow while pumping the current WPF dispatcher until that flow finishes. Publish blocks
 * the same way around PublishAsync. PublishAsync picks a document, waiting up to 30 seconds if
 * none was given, and resolves or creates the project by name. It then hands off to a 2D sheet-set
 * path or a 3D publishing-view path. Both paths build a stream task, start it and turn the outcome
 * into a ZalsavexPublishResult timed by one stopwatch, and PublishAsync returns every exception as
 * a failure result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Amazon.CognitoIdentityProvider;
using Amazon.Extensions.CognitoAuthentication;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Api;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.Resources;
using Zalsavex.Plugin.Revit.Snapshot;
using Zalsavex.Plugin.Revit.Streaming;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Zalsavex.Plugin.Revit.Transactions;

namespace Zalsavex.Plugin.Revit.Automation
{
    /// <summary>
    /// Internal implementation of the automation API for Revit.
    /// Handles publishing of sheets (including 2D/3D views) and assets using the existing publishing pipeline.
    /// </summary>
    internal class ZalsavexAutomationApi : IZalsavexAutomationApi
    {
        /// <summary>
        /// The constructor sets these services and nothing reassigns them; serviceProvider is used
        /// only to resolve typed loggers and the add-in content locator for the helpers each
        /// publish creates.
        /// </summary>
        private readonly GeometryPublishingService geometryPublishingService;
        private readonly SheetPublishingService sheetPublishingService;
        private readonly RevitTransactionsService transactionsService;
        private readonly DesignAppConverter designAppConverter;
        private readonly IUserCredentialsProvider userCredentialsProvider;
        private readonly ITransport transport;
        private readonly IAuthFlow authFlow;
        /// <summary>
        /// Login reads CurrentValue each time it runs, so a change to EnvMode applies to the next
        /// login.
        /// </summary>
        private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
        private readonly IServiceProvider serviceProvider;
        private readonly ILogger logger;

        /// <summary>
        /// Only stores the injected services; nothing is checked or called here.
        /// </summary>
        public ZalsavexAutomationApi(SheetPublishingService sheetPublishingService, RevitTransactionsService transactionsService, DesignAppConverter designAppConverter, GeometryPublishingService geometryPublishingService, IUserCredentialsProvider userCredentialsProvider, ITransport transport, IAuthFlow authFlow, IOptionsMonitor<CorePluginOptions> optionsMonitor, IServiceProvider serviceProvider, ILogger<ZalsavexAutomationApi> logger)
        {
            this.sheetPublishingService = sheetPublishingService;
            this.transactionsService = transactionsService;
            this.designAppConverter = designAppConverter;
            this.geometryPublishingService = geometryPublishingService;
            this.userCredentialsProvider = userCredentialsProvider;
            this.transport = transport;
            this.authFlow = authFlow;
            this.optionsMonitor = optionsMonitor;
            this.serviceProvider = serviceProvider;
            this.logger = logger;
        }

        /// <summary>
        /// Checks if the user is authenticated (logged in) to ZalsavexStudio.
        /// </summary>
        /// <returns>True if user is authenticated, otherwise false.</returns>
        public bool IsUserAuthenticated()
        {
            // Any exception from the credentials provider is logged and reported as not
            // authenticated, so this check never throws to the caller.
            try
            {
                var isLoggedIn = userCredentialsProvider.IsUserLoggedIn;
                logger.LogInformation("User authentication status: {IsAuthenticated}.", isLoggedIn);
                return isLoggedIn;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to check user authentication status.");
                return false;
            }
        }

        /// <summary>
        /// Logs in the user.
        /// </summary>
        /// <param name="username">Username (email).</param>
        /// <param name="password">Password.</param>
        /// <returns>True if the login is successfull, otherwise false.</returns>
        public bool Login(string username, string password)
        {
            // An existing session short-circuits the whole flow, so no Cognito call is made and no
            // credentials are overwritten.
            if (userCredentialsProvider.IsUserLoggedIn)
            {
                logger.LogInformation("User already logged id.");
                return true;
            }

            logger.LogInformation("Starting login.");

            // 1. Get IDs based on EnvMode
            var envMode = optionsMonitor.CurrentValue.EnvMode;
            // The indexer throws KeyNotFoundException for an EnvMode without an entry, and this
            // runs outside any try block. The client region is later taken as the pool ID text
            // before its first underscore, so "us-east-2_X" gives "us-east-2"; every pool ID here
            // must start with a region name.
            var (userPoolId, appClientId) = new Dictionary<EnvMode, (string, string)>
            {
                { EnvMode.Dev, ("us-east-2_DEV_USER_POOL_ID", "DEV_APP_CLIENT_ID") },
                { EnvMode.Staging, ("us-east-2_DEV_USER_POOL_ID", "DEV_APP_CLIENT_ID") },
                { EnvMode.Prod, ("us-east-2_PROD_USER_POOL_ID", "PROD_APP_CLIENT_ID") },
            }[envMode];

            // 2. Configure AWS SDK
            Zalsavex.Plugin.Auth.Auth.ConfigureAwsSdk();

            // 3. Create anonymous client + pool
            var provider = new AmazonCognitoIdentityProviderClient(new Amazon.Runtime.AnonymousAWSCredentials(), Amazon.RegionEndpoint.GetBySystemName(userPoolId.Split('_')[0]));
            var userPool = new CognitoUserPool(userPoolId, appClientId, provider);

            // The user object binds the username to the same app client, pool and
            // anonymous-credential client that StartWithSrpAuthAsync uses for the SRP exchange.
            var user = new CognitoUser(username, appClientId, userPool, provider);

            // 5. Prepare SRP request
            var authRequest = new InitiateSrpAuthRequest
            {
                Password = password,
            };

            // 6. Start auth
            AuthFlowResponse authResponse;
            try
            {
                // Login is a blocking API, so the async Cognito call runs synchronously. Any
                // exception from it, such as a rejected password or a network error, is logged and
                // reported as false.
                authResponse = AsyncHelper.RunSync(async () => await user.StartWithSrpAuthAsync(authRequest).ConfigureAwait(false));
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Login failed.");
                return false;
            }

            // A null AuthenticationResult means Cognito answered with a further challenge instead
            // of tokens; this method answers no challenges, so login fails and nothing is saved.
            if (authResponse?.AuthenticationResult is null)
            {
                logger.LogWarning("Login did not complete: an additional challenge is required.");
                return false;
            }
            // Only the refresh token is kept from the response; display name and email are saved
            // as empty strings.
            var refreshToken = authResponse.AuthenticationResult.RefreshToken;

            // 8. Save credentials
            UserCredentialsHelper.SaveAndEncrypt(new UserCredentials
            {
                RefreshToken = refreshToken,
                ClientId = appClientId,
                PoolId = userPoolId,
                UserDisplayName = string.Empty,
                Email = string.Empty,
            });

            // Starts the auth flow only after the credentials are saved, with launchBrowser set to
            // true; the outcome is later read from the credentials provider, not from this task's
            // result.
            var safeLoginTask = authFlow.SafeLogin(launchBrowser: true);

            safeLoginTask.ConfigureAwait(false);

            // Pumping the current thread's dispatcher at background priority lets work queued to
            // this thread run while waiting, which a plain blocking Wait would not allow; the 1 ms
            // sleep keeps the loop from spinning a core.
            while (!safeLoginTask.IsCompleted)
            {
                Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, () => { });
                System.Threading.Thread.Sleep(1); // Small delay to prevent CPU spinning
            }

            // Returns the provider's state rather than assuming success, so a failed auth flow
            // leaves this false.
            return userCredentialsProvider.IsUserLoggedIn;
        }

        /// <summary>
        /// Fixed visibility source for automation runs: both comments on views and resolved
        /// comments report hidden, and EnsureCommentsVisible runs the continuation at once without
        /// changing anything.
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

        /// <summary>
        /// Publishes sheets to ZalsavexStudio according to the provided options.
        /// Supports:
        /// - New project creation (ProjectName)
        /// - Publishing to specific project by ProjectId
        /// - 2D view extraction from sheets
        /// - 3D view extraction from sheets
        /// - Overwrite mode for existing assets (when AssetId is set)
        /// - Publishing selected sheets from the current Revit Sheet Set/List
        /// Returns the created project/board information and success status.
        /// </summary>
        public ZalsavexPublishResult Publish(ZalsavexPublishOptions options, CancellationToken cancellationToken = default)
        {
            // Uses the same dispatcher-pumping wait as Login. PublishAsync catches its own
            // exceptions, so reading Result after completion returns a result instead of throwing.
            var task = PublishAsync(options, cancellationToken);
            while (!task.IsCompleted)
            {
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, () => { });
                System.Threading.Thread.Sleep(1);
            }
            return task.Result;
        }

        /// <summary>
        /// Asynchronous version of Publish for Revit API automation workflows.
        /// </summary>
        public async Task<ZalsavexPublishResult> PublishAsync(ZalsavexPublishOptions options, CancellationToken cancellationToken = default)
        {
            // One stopwatch spans the whole call, and every return path stops it before building
            // the result, including the 2D and 3D helpers that receive it and the catch below.
            var publishStopwatch = Stopwatch.StartNew();

            try
            {
                var document = options.Document;

                // A missing or no-longer-valid document falls back to the first entry of the
                // application's document collection, which need not be the active one.
                if (document is null || !document.IsValidObject)
                {
                    logger.LogInformation("No Revit document in options. The first Revit document will be used (not active).");

                    // A cancellation during the wait throws out of WaitForDocument and reaches the
                    // catch below, which reports "Publish cancelled"; a plain timeout returns this
                    // failure instead.
                    if (!WaitForDocument(TimeSpan.FromSeconds(30), cancellationToken))
                    {
                        publishStopwatch.Stop();
                        return ZalsavexPublishResult.Failure($"Document is not opened during 30s.", publishStopwatch.Elapsed, cancellationToken.IsCancellationRequested);
                    }

                    // Takes only the first document in the collection and stops enumerating.
                    foreach (Document doc in RevitContext.Application.Documents)
                    {
                        document = doc;
                        break;
                    }
                }

                // Null here means the enumeration above found no document to use.
                if (document is null)
                {
                    publishStopwatch.Stop();
                    return ZalsavexPublishResult.Failure("No active Revit document", publishStopwatch.Elapsed);
                }

                logger.LogInformation("Selected document for publishing: {DocumentTitle} {DocumentPath}", document.Title, document.PathName);

                // Checked before any server call, because both project lookup and project creation
                // need the organization.
                if (options.OrganizationId == Guid.Empty)
                {
                    publishStopwatch.Stop();
                    return ZalsavexPublishResult.Failure($"Organization ID unset.", publishStopwatch.Elapsed);
                }

                // A ProjectId of zero or less means resolve by name: an exact match among the
                // organization's projects is reused, otherwise a new project is created.
                if (options.ProjectId <= 0)
                {
                    logger.LogInformation("The project ID unset. Checking by name.");

                    if (string.IsNullOrWhiteSpace(options.ProjectName))
                    {
                        publishStopwatch.Stop();
                        return ZalsavexPublishResult.Failure($"Project ID or name unset.", publishStopwatch.Elapsed);
                    }

                    DomainProject existingProject = null;

                    // A null project list is handled like an empty one and leads to project
                    // creation.
                    var projects = await transport.GetOrganizationProjects(options.OrganizationId, false, cancellationToken);
                    if (projects != null)
                    {
                        // Ordinal comparison is case-sensitive, so with an existing "Site A" a
                        // request for "site a" creates a second project; with duplicate names the
                        // first listed wins.
                        var project = projects.FirstOrDefault(p => p.ProjectName.Equals(options.ProjectName, StringComparison.Ordinal));

                        if (project != null)
                        {
                            logger.LogInformation("Project {ProjectName} exists, ID {ProjectId}. Using for publishing.", project.ProjectName, project.ProjectId);
                            existingProject = project;
                        }
                    }

                    if (existingProject is null) // create new project
                    {
                        logger.LogInformation("Project {ProjectName} does not exists. Creating new.", options.ProjectName);

                        // BoardId is passed through to creation here and copied unchanged into the
                        // success result.
                        var project = await transport.CreateProject(options.ProjectName, options.OrganizationId, options.BoardId, cancellationToken);

                        if (project is null)
                        {
                            publishStopwatch.Stop();
                            return ZalsavexPublishResult.Failure($"Failed to create a new project. ", publishStopwatch.Elapsed);
                        }

                        existingProject = project;
                    }

                    // Stores the resolved ID in options.ProjectId, which both publish paths and
                    // the success result read.
                    options.ProjectId = existingProject.ProjectId;
                    existingProject = null;
                }

                // Is2d selects sheet-set publishing; otherwise 3D geometry is published through a
                // publishing view.
                if (options.Is2d)
                {
                    return await Publish2D(document, options, publishStopwatch, cancellationToken).ConfigureAwait(false);
                }

                return await Publish3D(document, options, publishStopwatch, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                publishStopwatch.Stop();
                // An OperationCanceledException becomes "Publish cancelled" only when this call's
                // token was cancelled; any other exception keeps its own message.
                return ZalsavexPublishResult.Failure(
                    ex is OperationCanceledException && cancellationToken.IsCancellationRequested ? "Publish cancelled" : ex.Message,
                    publishStopwatch.Elapsed,
                    cancellationToken.IsCancellationRequested);
            }
        }

        /// <summary>
        /// Publishes the views of a named sheet set: checks the name, checks printing if the set is
        /// new, creates and selects the set, rebuilds the asset's prior snapshot, then runs the
        /// sheet stream task.
        /// </summary>
        private async Task<ZalsavexPublishResult> Publish2D(Document document, ZalsavexPublishOptions options, Stopwatch publishStopwatch, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrEmpty(options.SheetSetName))
            {
                publishStopwatch.Stop();
                return ZalsavexPublishResult.Failure($"Unset Sheet Set name.", publishStopwatch.Elapsed);
            }

            logger.LogInformation("Preparing publishing view.");

            var progressReporter = new StreamProgressReporter(logger);
            var sheets = new SheetAssets();
            // This instance is shared: the snapshot rebuilder gets it with checking on, and the
            // same object is switched off before the publish task receives it.
            var fingerprintValidation = new FingerprintValidationOptions(true, FingerprintHelper.GetFingerprint());
            var cmVisSrc = new CommentsVisibilitySource();

            var commentGraphicsManager = new RevitCommentGraphicsManager(
                document,
                cmVisSrc,
                new RevitCommentsRepository(),
                serviceProvider.GetRequiredService<RevitAddinContentLocator>());

            var sheetSetManager = new SheetSetManager(document, transactionsService, serviceProvider.GetRequiredService<ILogger<SheetSetManager>>());
            var sheetSetExists = sheetSetManager.GetSheetSets().Any(set => set.Name == options.SheetSetName);

            // Print availability is tested only when no sheet set with this exact name exists; an
            // existing set skips the check.
            if (!sheetSetExists && !sheetSetManager.TryEnsurePrintAvailable())
            {
                publishStopwatch.Stop();
                return ZalsavexPublishResult.Failure(UIStrings.UserMessage_PrintServiceUnavailable, publishStopwatch.Elapsed);
            }

            sheetSetManager.CreateAndSetSheetSet(options.SheetSetName);

            // A set with no selected views would publish nothing, so it is reported as a failure
            // with a user-facing message.
            if (!sheetSetManager.HasSelectedViews())
            {
                publishStopwatch.Stop();
                return ZalsavexPublishResult.Failure(UIStrings.UserMessage_EmptySheetSet, publishStopwatch.Elapsed);
            }

            var snapshotRebuilder = new RevitSheetsSnapshotRebuilder(transport, fingerprintValidation, serviceProvider.GetRequiredService<ILogger<RevitSheetsSnapshotRebuilder>>());
            // Overwrite supplies prebuilt clear options; without it, ReconstructSheetSetSnapshot
            // derives clearing from whether a snapshot was found.
            var overwriteAssetClearOptions = options.Overwrite ? new AssetClearOptions(true, Enumerable.Empty<DomainObject>(), false) : null;

            var assetClearOptions = await ReconstructSheetSetSnapshot(
                snapshotRebuilder,
                sheets,
                options.AssetId,
                options.ProjectId,
                cancellationToken,
                overwriteAssetClearOptions);

            // Turned off only after reconstruction has used it, so the publish task itself runs
            // without fingerprint checks.
            fingerprintValidation.CheckFingerprints = false;

            var publishTask = await sheetPublishingService.CreatePublishTask(
                document,
                Guid.Empty, // Dummy assetId. Skipped for new asset.
                new DomainProject { ProjectId = options.ProjectId },
                options.AssetId,
                options.AssetName,
                sheets,
                progressReporter,
                commentGraphicsManager,
                designAppConverter,
                sheetSetManager,
                fingerprintValidation,
                assetClearOptions,
                cancellationToken);

            // IsNothingToPublish counts as success, and the result carries the AssetId the task
            // reports.
            var publishResult = await publishTask.Start();

            if (publishResult.IsSuccess || publishResult.IsNothingToPublish)
            {
                publishStopwatch.Stop();
                return ZalsavexPublishResult.Success(publishStopwatch.Elapsed, options.ProjectId, options.BoardId, publishTask.AssetId);
            }

            publishStopwatch.Stop();
            // "Publish cancelled" is used only when the caller's token was cancelled; otherwise
            // the task's exception message or a generic text is used, while the cancelled flag
            // still follows the task.
            var errorMessage = (publishResult.IsCancelled && cancellationToken.IsCancellationRequested)
                ? "Publish cancelled"
                : publishResult.Exception?.Message ?? "Publish failed";
            return ZalsavexPublishResult.Failure(errorMessage, publishStopwatch.Elapsed, publishResult.IsCancelled);
        }

        /// <summary>
        /// Publishes 3D geometry from a dedicated publishing view, obtained or created by
        /// PublishViewManager.
        /// </summary>
        private async Task<ZalsavexPublishResult> Publish3D(Document document, ZalsavexPublishOptions options, Stopwatch publishStopwatch, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            logger.LogInformation("Preparing publishing view.");

            // 2. Setup publishing view
            var publishingViewManager = new PublishViewManager(document, transactionsService, serviceProvider.GetRequiredService<ILogger<PublishViewManager>>());

            // Without the view there is nothing to export from, so the publish stops here with a
            // failure.
            if (!publishingViewManager.GetOrCreatePublishingView())
            {
                logger.LogError("Failed to create publishing view. Cannot proceed with 3D publish.");
                publishStopwatch.Stop();
                return ZalsavexPublishResult.Failure("Failed to create publishing view", publishStopwatch.Elapsed);
            }
            var publishingView = publishingViewManager.PublishingView;

            var progressReporter = new StreamProgressReporter(logger);

            // Foot and Meter are passed as the unit settings, no elements are excluded, and the
            // Overwrite option maps to forceOverwriteAsset.
            var publishTaskCreationResult = await geometryPublishingService.CreatePublishTask(
                document: document,
                assetId: null, // Dummy assetId. Skipped for new asset.
                projectId: options.ProjectId,
                zalsavexAssetId: options.AssetId,
                zalsavexAssetName: options.AssetName,
                publishingView: publishingView,
                unitSettings: new Core.UnitSettings(Core.Models.Domain.DomainUnit.Foot, Core.Models.Domain.DomainUnit.Meter),
                progressReporter: progressReporter,
                excludedElements: ImmutableHashSet<ElementId>.Empty,
                cancellationToken: cancellationToken,
                forceOverwriteAsset: options.Overwrite);

            // The stream task's fingerprint options are set to null before it starts, whereas the
            // 2D path passes options with checking turned off.
            publishTaskCreationResult.StreamTask.FingerprintValidationOptions = null;
            var publishResult = await publishTaskCreationResult.StreamTask.Start();

            if (publishResult.IsSuccess || publishResult.IsNothingToPublish)
            {
                publishStopwatch.Stop();
                // Success reports the asset ID from the task's creation context, not the one given
                // in options.
                return ZalsavexPublishResult.Success(publishStopwatch.Elapsed, options.ProjectId, options.BoardId, publishTaskCreationResult.CreationContext.DocumentAssetId);
            }

            publishStopwatch.Stop();
            var threeDeErrorMessage = (publishResult.IsCancelled && cancellationToken.IsCancellationRequested)
                ? "Publish cancelled"
                : publishResult.Exception?.Message ?? "Publish failed";
            return ZalsavexPublishResult.Failure(threeDeErrorMessage, publishStopwatch.Elapsed, publishResult.IsCancelled);
        }

        /// <summary>
        /// Rebuilds the asset's prior sheet snapshot into sheets and decides how the publish clears
        /// the asset. Given overwrite options, it fills in their FlatSceneState and returns them.
        /// Otherwise it clears only when there is no snapshot, so Reconstruct returning false gives
        /// ClearAsset true.
        /// </summary>
        private async Task<AssetClearOptions> ReconstructSheetSetSnapshot(
            RevitSheetsSnapshotRebuilder snapshotRebuilder,
            SheetAssets sheets,
            Guid assetId,
            long projectId,
            CancellationToken cancellationToken,
            AssetClearOptions overwriteAssetClearOptions = null)
        {
            try
            {
                using var timeMeasurement = new TimeMeasurement($"Snapshot reconstruction", logger);

                var doesAssetHaveSnapshot = await snapshotRebuilder.Reconstruct(
                    null,
                    new DomainProject { ProjectId = projectId },
                    assetId,
                    sheets,
                    false,
                    cancellationToken);

                // Overwrite options are returned with their own clearing setting, whatever
                // Reconstruct found; only the scene state is taken from the rebuilder.
                if (overwriteAssetClearOptions is not null)
                {
                    overwriteAssetClearOptions.FlatSceneState = snapshotRebuilder.FlatSceneState;
                    return overwriteAssetClearOptions;
                }

                return new AssetClearOptions
                {
                    ClearAsset = !doesAssetHaveSnapshot,
                    FlatSceneState = snapshotRebuilder.FlatSceneState
                };
            }
            catch (Exception exception)
            {
                // Failures are logged and rethrown unchanged, so PublishAsync's catch turns them
                // into a failure result.
                logger.LogError(exception, "Snapshot reconstruction failed.");
                throw;
            }
        }

        /// <summary>
        /// Polls the application's document collection with SpinWait until it is non-empty or the
        /// timeout passes, returning false on timeout.
        /// </summary>
        private static bool WaitForDocument(TimeSpan timeout, CancellationToken cancellationToken)
        {
            return SpinWait.SpinUntil(() =>
            {
                // Cancellation is thrown out through SpinUntil rather than returned as false, so
                // the caller can tell cancellation from timeout.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Any other exception while reading the collection counts as "not yet" and
                    // polling continues until the timeout.
                    return !RevitContext.Application.Documents.IsEmpty;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    return false;
                }
            }, timeout);
        }
    }
}
