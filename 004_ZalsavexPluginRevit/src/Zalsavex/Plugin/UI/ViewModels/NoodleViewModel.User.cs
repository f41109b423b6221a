using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Notifications;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.UI.ViewModels
{
  public partial class NoodleViewModel
  {
    /// <summary>
    /// Checks for deprecation, then fetches the signed-in user into <see cref="User"/>. Signed out,
    /// nothing is fetched. The first-generation backend serves the user once its hub is
    /// connected, or right after a switch to it; a refusal (403) there means the review account
    /// is not complete, which blocks access. Other failures leave the user as it was and offer a
    /// retry on the status bar.
    /// </summary>
    private async Task RequestUser(CancellationToken cancellationToken)
    {
      await CheckIsDeprecated();

      if (!IsSignedIn)
      {
        return;
      }

      bool isZalsavex2 = optionsMonitor.CurrentValue.IsZalsavex2;
      if (!isZalsavex2 && connectionState != NotificationsClientState.Connected && !fetchUserBeforeHubAfterBackendSwitch)
      {
        return;
      }

      fetchUserBeforeHubAfterBackendSwitch = false;
      try
      {
        logger.LogTrace("Requesting user.");
        mainSyncStatus.Connecting(optionsMonitor.CurrentValue.EnvMode, true);

        var user = await TaskUtilities.RunWithRetriesAndTimeout(
          RetryPolicy,
          TimeSpan.FromMilliseconds(30000),
          c => transport.GetUser(c),
          cancellationToken,
          logger);

        mainSyncStatus.Connected(optionsMonitor.CurrentValue.EnvMode);
        isReviewRegistrationIncomplete = false;
        User = user;
      }
      catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
      {
        // A newer request or a sign-out took over.
      }
      catch (HttpRequestException e) when (!isZalsavex2 && e.StatusCode == HttpStatusCode.Forbidden)
      {
        logger.LogWarning(e, "The review account is not complete.");
        mainSyncStatus.Connected(optionsMonitor.CurrentValue.EnvMode);
        isReviewRegistrationIncomplete = true;
      }
      catch (Exception e)
      {
        logger.LogError(e, "Unable to request the user.");
        mainSyncStatus.Disconnected(optionsMonitor.CurrentValue.EnvMode, RefreshUserAndOrganizations);
      }
    }
  }
}
