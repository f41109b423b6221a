/*
 * Tracks each organization's subscription status in response to API outcomes. A payment-required
 * notification starts an update that asks the API for the current user, checks whether that user
 * is the account owner or an organization admin, then reads the account's latest agreement to pick
 * a status. Only the newest update per organization stays live: each one registers its own
 * cancellation source in a concurrent map, and a newer payment notice or a success notice cancels
 * the older one. Status is written through the shared organization state registry. A success
 * notice also sets the status to Valid. Most HTTP or parse failures turn into a negative answer
 * rather than an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Almetia.Core.Serialization.Json;
using Almetia.UserManagement.Common.Serialization.Json.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.AccountManagement.Common.Model;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.State;

namespace Zalsavex.Plugin.Core.Services;

public class SubscriptionService : ISubscriptionService
{
    /// <summary>
    /// Role value that OrganizationRoles must contain for the user to count as an organization
    /// admin.
    /// </summary>
    private const int OrganizationAdminRole = 100;

    private readonly StateRegistry<Guid, OrganizationState> _organizationStates;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<CorePluginOptions> _optionsMonitor;
    private readonly ILogger<SubscriptionService> _logger;
    /// <summary>
    /// Holds the cancellation source of the one in-flight payment update per organization.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _pendingPaymentUpdates = new();

    public SubscriptionService(
        StateRegistry<Guid, OrganizationState> organizationStates,
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<CorePluginOptions> optionsMonitor,
        ILogger<SubscriptionService> logger)
    {
        _organizationStates = organizationStates;
        _httpClientFactory = httpClientFactory;
        _optionsMonitor = optionsMonitor;
        _logger = logger;
    }

    public async Task NotifyPaymentRequired(Guid organizationId)
    {
        if (organizationId == Guid.Empty)
        {
            return;
        }

        var cts = new CancellationTokenSource();

        // If an update is already pending for this organization, it is cancelled and disposed, and
        // the new source takes its place.
        _pendingPaymentUpdates.AddOrUpdate(
            organizationId,
            cts,
            (_, existing) =>
            {
                existing.Cancel();
                existing.Dispose();
                return cts;
            });

        try
        {
            // Cancellation is not caught below, so a superseded call ends with
            // OperationCanceledException at its awaiting caller.
            await UpdatePaymentRequiredState(organizationId, cts.Token);
        }
        finally
        {
            // The entry is removed only if it is still this call's own source, so a newer call's
            // registration survives this call finishing.
            if (_pendingPaymentUpdates.TryGetValue(organizationId, out var existing) && ReferenceEquals(existing, cts))
            {
                _pendingPaymentUpdates.TryRemove(organizationId, out _);
            }

            cts.Dispose();
        }
    }

    public void NotifyRequestSucceeded(Guid organizationId)
    {
        if (organizationId == Guid.Empty)
        {
            return;
        }

        // Cancelling any pending payment update stops it from later overwriting the Valid status
        // set below.
        if (_pendingPaymentUpdates.TryRemove(organizationId, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }

        if (!_organizationStates.TryGet(organizationId, out var orgState) || orgState == null)
        {
            return;
        }

        UpdateSubscriptionStatus(orgState, SubscriptionStatus.Valid);
    }

    private HttpClient GetHttpClient() => _httpClientFactory.CreateClient("ApiHttpClient");

    private async Task UpdatePaymentRequiredState(Guid organizationId, CancellationToken cancellationToken)
    {
        try
        {
            if (!_organizationStates.TryGet(organizationId, out var orgState) || orgState == null)
            {
                return;
            }

            // May be null when the state has no organization; in that case only the admin check is
            // tried, and the final status is NoAccess.
            var accountId = orgState.Current.Organization?.AccountId;
            var currentUserId = await GetCurrentUserId(cancellationToken);
            // A missing user or an empty id means no one is signed in or the lookup failed; both
            // give NoAccess.
            var isAuthorized = currentUserId != null && currentUserId != Guid.Empty;
            if (isAuthorized)
            {
                isAuthorized = await IsUserBillingAdmin(
                    organizationId,
                    currentUserId!.Value,
                    accountId,
                    cancellationToken);
            }

            if (!isAuthorized)
            {
                // The cancellation check comes just before each write, so a superseded update
                // never replaces newer status.
                cancellationToken.ThrowIfCancellationRequested();
                UpdateSubscriptionStatus(orgState, SubscriptionStatus.NoAccess);
                return;
            }

            var status = SubscriptionStatus.NoAccess;
            if (accountId != null && accountId != Guid.Empty)
            {
                var agreement = await GetAccountLatestAgreement(accountId.Value, cancellationToken);
                if (agreement != null)
                {
                    // Trial fields win over plain cancellation: an agreement with TrialEndsAt set
                    // gives TrialEnded even if CancelledAt is also set; only EndsAt gives
                    // SubscriptionProblem; no dates at all leaves NoAccess.
                    if (agreement.TrialCancelledAt is not null || agreement.TrialEndsAt is not null)
                    {
                        status = SubscriptionStatus.TrialEnded;
                    }
                    else if (agreement.CancelledAt is not null || agreement.EndsAt is not null)
                    {
                        status = SubscriptionStatus.SubscriptionProblem;
                    }
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            UpdateSubscriptionStatus(orgState, status);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(
                ex,
                "Unable to update subscription state for organization {OrganizationId}.",
                organizationId);
        }
    }

    private static void UpdateSubscriptionStatus(State<OrganizationState> state, SubscriptionStatus status)
    {
        // When the status already matches, the current instance is returned instead of a new
        // state.
        state.Update(current =>
            current.SubscriptionStatus == status
                ? current
                : new OrganizationState(current, status));
    }

    private async Task<Agreement?> GetAccountLatestAgreement(Guid accountId, CancellationToken cancellationToken)
    {
        try
        {
            var getAccountRequest = new HttpRequestMessage(
                HttpMethod.Get,
                $"{_optionsMonitor.CurrentValue.ApiEndpoint}/v1/accounts/{accountId}/latestAgreement");

            // The status code is not checked; a failed response or parse, and even cancellation,
            // yields null through the catch.
            var response = await GetHttpClient().SendAsync(getAccountRequest, cancellationToken);
            var httpResult = await response.ParseResponse();
            return AlmetiaJsonSerializer.Deserialize<Agreement>(httpResult);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task<Guid?> GetCurrentUserId(CancellationToken cancellationToken)
    {
        try
        {
            var getOrganizationRequest = new HttpRequestMessage(HttpMethod.Get, _optionsMonitor.CurrentValue.ApiEndpoint + "/v1/user");
            var userResponse = await GetHttpClient().SendAsync(getOrganizationRequest, cancellationToken);

            if (!userResponse.IsSuccessStatusCode)
            {
                return null;
            }

            var userJson = await userResponse.ParseResponse();
            var user = AlmetiaJsonSerializer.Deserialize<User>(userJson);
            // A response that deserializes to null also gives a null id.
            return user?.UserGuid;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task<bool> IsUserBillingAdmin(Guid organizationId, Guid userId, Guid? accountId, CancellationToken cancellationToken)
    {
        // Ownership of the account is checked first; the organization-role lookup runs only when
        // there is no account id or the user is not an owner.
        if (accountId != null && accountId != Guid.Empty)
        {
            var isAccountOwner = await IsAccountOwner(accountId.Value, userId, cancellationToken);
            if (isAccountOwner) return true;
        }

        return await IsOrganizationAdmin(organizationId, userId, cancellationToken);
    }

    private async Task<bool> IsAccountOwner(Guid accountId, Guid userId, CancellationToken cancellationToken)
    {
        using var getAccountRequest = new HttpRequestMessage(HttpMethod.Get, $"{_optionsMonitor.CurrentValue.ApiEndpoint}/v1/accounts/{accountId}?includeOwnerUserIds=true");
        using var response = await GetHttpClient().SendAsync(getAccountRequest, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        try
        {
            var json = await response.ParseResponse();
            var account = AlmetiaJsonSerializer.Deserialize<Zalsavex.AccountManagement.Common.Serialization.Json.Model.Account>(json);

            // A missing account or owner list counts as not an owner.
            return account?.OwnerUserIds?.Contains(userId) ?? false;
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> IsOrganizationAdmin(Guid organizationId, Guid userId, CancellationToken cancellationToken)
    {
        using var getOrgRequest = new HttpRequestMessage(HttpMethod.Get, $"{_optionsMonitor.CurrentValue.ApiEndpoint}/v1/organizations/{organizationId}/user/{userId}");
        using var response = await GetHttpClient().SendAsync(getOrgRequest, cancellationToken);
        if (!response.IsSuccessStatusCode) return false;

        OrganizationUser? organizationUser;
        try
        {
            organizationUser = AlmetiaJsonSerializer.Deserialize<OrganizationUser>(await response.ParseResponse());
        }
        catch
        {
            return false;
        }

        // False when the membership or its role list is absent.
        return organizationUser?.OrganizationRoles?.Contains(OrganizationAdminRole) ?? false;
    }
}
