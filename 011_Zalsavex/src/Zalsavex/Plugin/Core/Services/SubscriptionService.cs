/*
 * Keeps each organization's subscription status in shared state by querying the API for the
 * current user, the user's billing rights and the account's latest agreement.
 * NotifyPaymentRequired starts one cancellable check per organization, and a newer call for the
 * same organization cancels the older one. NotifyRequestSucceeded cancels any pending check and
 * sets the status to Valid. A check first resolves the user, then requires account ownership or
 * organization admin rights, and only then reads the agreement. It writes state only after a final
 * cancellation check, so a superseded check never overwrites newer status.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Almetia.Core.Serialization.Json;
using Almetia.UserManagement.Common.Serialization.Json.Model;
using Almetia.UserManagement.Common.Serialization.Json.Service;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.AccountManagement.Common.Model;
using Zalsavex.AccountManagement.Common.Serialization.Json.Model;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.State;

namespace Zalsavex.Plugin.Core.Services
{
	public class SubscriptionService : ISubscriptionService
	{
		private readonly StateRegistry<Guid, OrganizationState> organizationStates;
		private readonly IHttpClientFactory httpClientFactory;
		private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
		private readonly ILogger<SubscriptionService> logger;
		/// <summary>
		/// Holds at most one token source per organization, always the one from the most recent
		/// NotifyPaymentRequired call that has not yet finished or been cancelled.
		/// </summary>
		private readonly ConcurrentDictionary<Guid, CancellationTokenSource> pendingPaymentUpdates = new();

		public SubscriptionService(
			StateRegistry<Guid, OrganizationState> organizationStates,
			IHttpClientFactory httpClientFactory,
			IOptionsMonitor<CorePluginOptions> optionsMonitor,
			ILogger<SubscriptionService> logger)
		{
			this.organizationStates = organizationStates;
			this.httpClientFactory = httpClientFactory;
			this.optionsMonitor = optionsMonitor;
			this.logger = logger;
		}

		public async Task NotifyPaymentRequired(Guid organizationId)
		{
			if (organizationId == Guid.Empty)
			{
				return;
			}

			var cts = new CancellationTokenSource();

			// A second call for the same organization cancels and disposes the earlier source, so
			// the earlier check stops at its next cancellation point and never writes state.
			pendingPaymentUpdates.AddOrUpdate(
				organizationId,
				cts,
				(
					_,
					existing) =>
				{
					existing.Cancel();
					existing.Dispose();
					return cts;
				});

			try
			{
				await UpdatePaymentRequiredState(
					organizationId,
					cts.Token);
			}
			finally
			{
				// The entry is removed only if it is still this call's source, because a newer
				// call may already have replaced it and still needs it.
				if (pendingPaymentUpdates.TryGetValue(organizationId, out var current) && ReferenceEquals(current, cts))
				{
					pendingPaymentUpdates.TryRemove(organizationId, out _);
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

			// Cancelling here makes an in-flight payment check throw before it writes state, so
			// its result cannot override the Valid status set below.
			if (pendingPaymentUpdates.TryRemove(organizationId, out var cts))
			{
				cts.Cancel();
				cts.Dispose();
			}

			if (organizationStates.TryGet(organizationId, out var state) && state != null)
			{
				UpdateSubscriptionStatus(state, SubscriptionStatus.Valid);
			}
		}

		private HttpClient GetHttpClient()
		{
			return httpClientFactory.CreateClient("ApiHttpClient");
		}

		private async Task UpdatePaymentRequiredState(Guid organizationId, CancellationToken cancellationToken)
		{
			if (!organizationStates.TryGet(organizationId, out var state) || state == null)
			{
				return;
			}

			try
			{
				// Null when the organization record is missing, which later skips both the
				// ownership check and the agreement lookup.
				var accountIdNullable = state.Current.Organization?.AccountId;

				// Check authorization before fetching agreement data to prevent information disclosure
				var currentUserId = await GetCurrentUserId(cancellationToken);
				if (!currentUserId.HasValue || currentUserId.Value == Guid.Empty)
				{
					// GetCurrentUserId turns cancellation into null, so the token is checked again
					// here, keeping a cancelled check from writing NoAccess.
					cancellationToken.ThrowIfCancellationRequested();
					UpdateSubscriptionStatus(state, SubscriptionStatus.NoAccess);
					return;
				}

				var authorized = await IsUserBillingAdmin(
					organizationId,
					currentUserId.Value,
					accountIdNullable,
					cancellationToken);

				if (!authorized)
				{
					// The authorization helpers may also end with false after a cancelled request,
					// so the token is rechecked before writing.
					cancellationToken.ThrowIfCancellationRequested();
					UpdateSubscriptionStatus(state, SubscriptionStatus.NoAccess);
					return;
				}

				// Stays NoAccess when there is no account id, the agreement lookup fails, or the
				// agreement has none of the four dates set.
				var status = SubscriptionStatus.NoAccess;

				// Determine the actual subscription state from the agreement
				if (accountIdNullable.HasValue && accountIdNullable.Value != Guid.Empty)
				{
					var agreement = await GetAccountLatestAgreement(
						accountIdNullable.Value,
						cancellationToken);

					if (agreement != null)
					{
						// Trial dates are checked first. For example, an agreement with both
						// TrialEndsAt and EndsAt set yields TrialEnded, not SubscriptionProblem.
						if (agreement.TrialCancelledAt != null
						    || agreement.TrialEndsAt != null)
						{
							status = SubscriptionStatus.TrialEnded;
						}
						else if (agreement.CancelledAt != null || agreement.EndsAt != null)
						{
							status = SubscriptionStatus.SubscriptionProblem;
						}
					}
				}

				// Last throw opportunity before state mutation (point of no return)
				cancellationToken.ThrowIfCancellationRequested();

				UpdateSubscriptionStatus(state, status);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				logger.LogError(
					ex,
					"Unable to update subscription state for organization {OrganizationId}.",
					organizationId);
			}
		}

		private static void UpdateSubscriptionStatus(State<OrganizationState> state, SubscriptionStatus status)
		{
			// Returns the same instance when the status already matches, and builds a copy with
			// the new status otherwise.
			state.Update(current => current.SubscriptionStatus == status
				? current
				: new OrganizationState(current, status));
		}

		private async Task<Agreement?> GetAccountLatestAgreement(
			Guid accountId,
			CancellationToken cancellationToken)
		{
			try
			{
				var optionsMonitor = this.optionsMonitor;

				// The endpoint is read from the options on every call, so configuration changes
				// apply to the next request.
				var message = new HttpRequestMessage(
					HttpMethod.Get,
					$"{optionsMonitor.CurrentValue.ApiEndpoint}/v1/accounts/{accountId}/latestAgreement");

				var response = await GetHttpClient()
					.SendAsync(
						message,
						cancellationToken);

				// The status code is not checked here. Any parse or deserialize failure, including
				// cancellation, ends in the catch below and yields null.
				var responseBody = await response.ParseResponse();

				return AlmetiaJsonSerializer.Deserialize<Agreement>(responseBody);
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
				var optionsMonitor = this.optionsMonitor;

				var message = new HttpRequestMessage(
					HttpMethod.Get,
					$"{optionsMonitor.CurrentValue.ApiEndpoint}/v1/user");

				var response = await GetHttpClient().SendAsync(
					message,
					cancellationToken);

				if (!response.IsSuccessStatusCode)
				{
					return null;
				}

				var responseBody = await response.ParseResponse();
				var user = AlmetiaJsonSerializer.Deserialize<User>(responseBody);

				// Null for an unsuccessful response, a body that deserializes to null, or any
				// exception, and the caller treats every one of these as no access.
				return user?.UserGuid;
			}
			catch (Exception)
			{
				return null;
			}
		}

		private async Task<bool> IsUserBillingAdmin(
			Guid organizationId,
			Guid userId,
			Guid? accountId,
			CancellationToken cancellationToken)
		{
			// Short-circuits, so the owner request is made only for a non-empty account id, and
			// the organization request below only when ownership is not confirmed.
			var hasAccountAccess = accountId.HasValue && accountId.Value != Guid.Empty
			                                          && await IsAccountOwner(accountId.Value, userId, cancellationToken);

			return hasAccountAccess || await IsOrganizationAdmin(organizationId, userId, cancellationToken);
		}

		private async Task<bool> IsAccountOwner(
			Guid accountId,
			Guid userId,
			CancellationToken cancellationToken)
		{
			var optionsMonitor = this.optionsMonitor;

			// Request summary with owner user ids for billing admin verification
			using var message = new HttpRequestMessage(
				HttpMethod.Get,
				$"{optionsMonitor.CurrentValue.ApiEndpoint}/v1/accounts/{accountId}?includeOwnerUserIds=true");

			// The send is outside the try, so network errors and cancellation propagate to the
			// caller, while only parse failures become false.
			using var response = await GetHttpClient().SendAsync(
				message,
				cancellationToken);

			if (!response.IsSuccessStatusCode)
			{
				return false;
			}

			try
			{
				var responseBody = await response.ParseResponse();
				var account = AlmetiaJsonSerializer.Deserialize<Account>(responseBody);

				return account?.OwnerUserIds?.Contains(userId) == true;
			}
			catch
			{
				return false;
			}
		}

		private async Task<bool> IsOrganizationAdmin(
			Guid organizationId,
			Guid userId,
			CancellationToken cancellationToken)
		{
			var optionsMonitor = this.optionsMonitor;

			using var message = new HttpRequestMessage(
				HttpMethod.Get,
				$"{optionsMonitor.CurrentValue.ApiEndpoint}/v1/organizations/{organizationId}/user/{userId}");

			using var response = await GetHttpClient().SendAsync(
				message,
				cancellationToken);

			if (!response.IsSuccessStatusCode)
			{
				return false;
			}

			try
			{
				var responseBody = await response.ParseResponse();
				var orgUser = AlmetiaJsonSerializer.Deserialize<OrganizationUser>(responseBody);

				// Admin rights require the organization roles list to contain the value 100. A
				// missing user record or role list yields false.
				return orgUser?.OrganizationRoles?.Contains(100) == true;
			}
			catch
			{
				return false;
			}
		}
	}
}
