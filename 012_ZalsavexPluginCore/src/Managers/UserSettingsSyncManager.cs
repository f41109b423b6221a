/*
 * Keeps the signed-in user's settings in sync with the server through the injected transport.
 * Reads go through FetchUserSettingsAsync, which lets one fetch run at a time under a one-slot
 * semaphore and retries each call with a 5-second timeout. The Update methods only queue an
 * action. A background worker started by Start takes actions one by one, fetches the current
 * remote settings, applies the action and sends the result back. Stop cancels the worker and
 * discards queued actions, and Dispose stops it before disposing the semaphore.
 */
using System.Collections.Concurrent;
using System.Data;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Managers;

public class UserSettingsSyncManager : IUserSettingsSyncManager
{
	private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
	/// <summary>
	/// One slot, so only one fetch runs at a time, including the worker's own fetches.
	/// WaitForCompletionAsync uses it to wait until an in-progress fetch finishes.
	/// </summary>
	internal SemaphoreSlim GetSettingsSemaphore { get; } = new SemaphoreSlim(1, 1);

	private readonly ITransport transport;
	private readonly ILogger logger;
	private readonly IRetryPolicy retryPolicy;
	private readonly TimeSpan timeout;
	private readonly IUserCredentialsProvider userCredentialsProvider;
	private CancellationTokenSource? syncCancelSource;
	/// <summary>
	/// Copied from the source so the worker can still read it after Stop disposes the source and
	/// sets it to null. Before the first Start it is the default token, which never cancels.
	/// </summary>
	private CancellationToken syncCancelToken;
	/// <summary>
	/// Producers are the Update methods, which return at once. The only consumer is
	/// SendUserSettingsWorker.
	/// </summary>
	private readonly BlockingCollection<IUpdateUserSettings> updateActions = [];
	private Task? bgWorkerTask;
	private readonly object startStopLock = new();
	private bool isDisposed;

	public UserSettingsSyncManager(
		IUserCredentialsProvider userCredentialsProvider,
		ITransport transport,
		ILogger<UserSettingsSyncManager> logger)
	{
		this.userCredentialsProvider = userCredentialsProvider;
		this.transport = transport;
		this.logger = logger;

		retryPolicy = RetryPolicy.DefaultExponentialBackoff;
		timeout = Timeout;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		// A repeated Dispose does nothing. The worker is stopped before the semaphore is disposed
		// because its fetches wait on that semaphore.
		if (isDisposed)
		{
			return;
		}

		if (disposing)
		{
			Stop();
			GetSettingsSemaphore.Dispose();
		}

		isDisposed = true;
	}

	public void Start()
	{
		if (isDisposed)
		{
			throw new ObjectDisposedException(nameof(UserSettingsSyncManager));
		}

		// A repeat Start first cancels the previous worker and drops its queued actions, so only
		// one worker runs at a time.
		Stop();

		lock (startStopLock)
		{
			syncCancelSource = new CancellationTokenSource();
			syncCancelToken = syncCancelSource.Token;
			bgWorkerTask = Task.Run(Run);
			logger.LogDebug("User settings sync manager started.");
		}
	}

	public void Stop()
	{
		// Runs outside the lock, so actions queued before Stop are lost rather than sent later.
		ClearActions();

		lock (startStopLock)
		{
			if (syncCancelSource is not null)
			{
				// Cancelling wakes the worker from its blocking Take so it can leave the loop.
				syncCancelSource.CancelAndDispose();
				syncCancelSource = null;

				// The result of Wait is not checked, so after five seconds the task reference is
				// cleared even if the worker is still running.
				try
				{
					// Give the task a short amount of time to complete normally.
					bgWorkerTask?.Wait(TimeSpan.FromSeconds(5));
				}
				catch (Exception ex)
				{
					logger.LogWarning(ex, "Error waiting for background worker to complete.");
				}

				bgWorkerTask = null;
				logger.LogDebug("User settings sync manager stopped.");
			}
		}
	}

	/// <summary>
	/// Taking and at once releasing the semaphore returns true as soon as no fetch holds it. It
	/// uses the sync token, so after Stop has cancelled that token the wait throws, and the method
	/// logs and returns false.
	/// </summary>
	public async Task<bool> WaitForCompletionAsync()
	{
		try
		{
			await GetSettingsSemaphore.WaitAsync(syncCancelToken);
			GetSettingsSemaphore.Release();
			return true;
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Failed to wait for completion.");
		}

		return false;
	}

	/// <summary>
	/// Returns null when logged out, when the wait or the call is cancelled, or on unexpected
	/// errors. Only GetUserSettingsHttpException and ConstraintException are rethrown. The
	/// semaphore is acquired in its own try so that the finally releases it only after a successful
	/// acquire.
	/// </summary>
	public async Task<Models.UserSettings.UserSettings?> FetchUserSettingsAsync(CancellationToken cancellationToken)
	{
		if (!userCredentialsProvider.IsUserLoggedIn)
		{
			return null;
		}

		try
		{
			await GetSettingsSemaphore.WaitAsync(cancellationToken);
		}
		catch
		{
			return null;
		}

		try
		{
			cancellationToken.ThrowIfCancellationRequested();

			return await TaskUtilities.RunWithRetriesAndTimeout(
				retryPolicy,
				timeout,
				token => transport.GetUserSettings(token),
				cancellationToken,
				logger);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			logger.LogTrace("User canceled.");
		}
		catch (Exception e) when (e is Exceptions.GetUserSettingsHttpException || e is ConstraintException)
		{
			logger.LogError(e, "Exception in FetchUserSettingsAsync.");
			throw;
		}
		catch (Exception e)
		{
			logger.LogError(e, "Unexpected error in FetchUserSettingsAsync.");
		}
		finally
		{
			GetSettingsSemaphore.Release();
		}

		return null;
	}

	/// <summary>
	/// Every Update method only enqueues an action. It takes effect only if the worker is running
	/// and the user is logged in when the worker takes it.
	/// </summary>
	public void UpdateOrganizationId(Guid? organizationId)
	{
		updateActions.Add(new UpdateOrganizationSetting(organizationId));
	}

	public void UpdateLatestStreamConfigMap(HashSet<long> existingProjects)
	{
		updateActions.Add(new UpdateLatestStreamConfigMapSetting(existingProjects));
	}

	public void AddOrUpdateStreamConfig(Guid documentId, ProjectStreamConfig streamConfig)
	{
		updateActions.Add(new AddStreamConfigSetting(documentId, streamConfig));
	}

	public void RemoveStreamConfig(Guid documentId)
	{
		updateActions.Add(new RemoveStreamConfigSetting(documentId));
	}

	public void UpdateDoNotShowViewSheetSetsHelp(bool isShowViewsSheetsSetsHelp)
	{
		updateActions.Add(new UpdateDoNotShowViewSheetSetsHelpSetting(isShowViewsSheetsSetsHelp));
	}

	public void UpdateSheetResolution(SheetResolution? sheetResolution)
	{
		updateActions.Add(new UpdateSheetResolutionSetting(sheetResolution));
	}

	public void UpdateShowComments(bool enableComments)
	{
		updateActions.Add(new UpdateShowCommentsSetting(enableComments));
	}

	/// <summary>
	/// Unlike the other fetch helpers, this one swallows the exceptions that FetchUserSettingsAsync
	/// rethrows and returns null.
	/// </summary>
	public async Task<Guid?> FetchLatestOrganizationIdAsync(CancellationToken cancellationToken)
	{
		try
		{
			var userSettings = await FetchUserSettingsAsync(cancellationToken);
			return userSettings?.Plugin?.LatestOrganizationId;
		}
		catch (Exception e)
		{
			logger.LogError(e, "Failed to fetch latest organization ID.");
			return null;
		}
	}

	public async Task<Dictionary<Guid, long>?> FetchLatestProjectMapAsync(CancellationToken cancellationToken)
	{
		try
		{
			var userSettings = await FetchUserSettingsAsync(cancellationToken);
			return userSettings?.Plugin?.LatestProjectMap;
		}
		catch (Exception e)
		{
			logger.LogError(e, "Failed to fetch latest project map.");
			throw;
		}
	}

	public async Task<Dictionary<Guid, ProjectStreamConfig>?> FetchLatestStreamConfigMapAsync(
		CancellationToken cancellationToken)
	{
		try
		{
			var userSettings = await FetchUserSettingsAsync(cancellationToken);
			return userSettings?.Plugin?.LatestStreamConfigMap;
		}
		catch (Exception e)
		{
			logger.LogError(e, "Failed to fetch latest project stream configuration map.");
			throw;
		}
	}

	public async Task<bool> FetchDoNotShowViewSheetSetsHelp(CancellationToken cancellationToken)
	{
		try
		{
			var userSettings = await FetchUserSettingsAsync(cancellationToken);
			// Returns false when no settings or no plugin section came back.
			return userSettings?.Plugin?.IsDoNotShowViewSheetSetsHelp ?? default;
		}
		catch (Exception e)
		{
			logger.LogError(e, "Failed to fetch latest do not show Edit View / Sheet Sets help.");
			throw;
		}
	}

	public async Task<SheetResolution?> FetchSheetResolutionAsync(CancellationToken cancellationToken)
	{
		try
		{
			var userSettings = await FetchUserSettingsAsync(cancellationToken);
			return userSettings?.Plugin?.SheetResolution;
		}
		catch (Exception e)
		{
			logger.LogError(e, "Failed to fetch sheet resolution setting.");
			throw;
		}
	}

	public async Task<bool?> FetchShowComments(CancellationToken cancellationToken)
	{
		try
		{
			var userSettings = await FetchUserSettingsAsync(cancellationToken);
			return userSettings?.Plugin?.ShowComments;
		}
		catch (Exception e)
		{
			logger.LogError(e, "Failed to fetch enable comments setting.");
			throw;
		}
	}

	/// <summary>
	/// Logs anything that escapes the worker loop instead of leaving it in the task.
	/// </summary>
	private async Task Run()
	{
		try
		{
			await SendUserSettingsWorker();
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Fatal error in background worker.");
		}
	}

	private async Task SendUserSettingsWorker()
	{
		while (!syncCancelToken.IsCancellationRequested)
		{
			try
			{
				// Wait for an action from the collection, or exit if canceled.
				var updateSettingsAction = updateActions.Take(syncCancelToken);

				syncCancelToken.ThrowIfCancellationRequested();

				// The action has already been taken from the queue, so while logged out it is
				// discarded, not retried.
				if (!userCredentialsProvider.IsUserLoggedIn)
				{
					continue;
				}

				// Read-modify-write: the action is applied to freshly fetched remote settings. A
				// send happens only when UpdateRequired returns true. A null fetch result, for
				// example after a logged error, also drops the action.
				var remoteSettings = await FetchUserSettingsAsync(syncCancelToken);
				if (remoteSettings is not null &&
				    updateSettingsAction.UpdateRequired(remoteSettings, out var updatedPluginSettings))
				{
					remoteSettings.Plugin = updatedPluginSettings;

					syncCancelToken.ThrowIfCancellationRequested();

					await TaskUtilities.RunWithRetriesAndTimeout(
						retryPolicy,
						timeout,
						async token =>
						{
							await transport.SendUserSettings(remoteSettings, token);

							token.ThrowIfCancellationRequested();

							return Task.CompletedTask;
						},
						syncCancelToken,
						logger);
				}
			}
			catch (OperationCanceledException) when (syncCancelToken.IsCancellationRequested)
			{
				// Cancellation from Stop or Start is the normal exit.
				break;
			}
			catch (Exception ex) when (!syncCancelToken.IsCancellationRequested)
			{
				// Any other failure drops every queued action as well as the current one, then
				// pauses for one second before taking the next action.
				logger.LogError(ex, "Unexpected error in user settings sync manager.");
				// Clear any existing actions to avoid repeated failures.
				ClearActions();
				// Delay avoids tight loop on unexpected error if no cancellation.
				try
				{
					await Task.Delay(TimeSpan.FromSeconds(1), syncCancelToken);
				}
				catch (OperationCanceledException)
				{
					break;
				}
			}
		}
	}

	/// <summary>
	/// TryTake does not block, so the loop ends as soon as the queue is empty.
	/// </summary>
	private void ClearActions()
	{
		while (updateActions.TryTake(out _))
		{
			// Do nothing - just consume and discard.
		}
	}
}
