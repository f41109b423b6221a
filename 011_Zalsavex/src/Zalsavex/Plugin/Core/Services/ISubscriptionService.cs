/*
 * Signals per organization that payment is required (asynchronously) or that a request succeeded.
 */
using System;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Services;

public interface ISubscriptionService
{
    Task NotifyPaymentRequired(Guid organizationId);

    void NotifyRequestSucceeded(Guid organizationId);
}
