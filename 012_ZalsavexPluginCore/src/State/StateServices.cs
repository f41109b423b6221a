/*
 * Registers one shared registry of organization states that creates a fresh state on first lookup
 * and a removed-flagged state when an entry is removed or cleared.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Zalsavex.Plugin.Core.State;

internal static class StateServices
{
    public static IServiceCollection AddState(this IServiceCollection services)
    {
        services.AddSingleton(sp => new StateRegistry<Guid, OrganizationState>(
                                  factory: id => new OrganizationState(id),
                                  removedFactory: id => new OrganizationState(id, isRemoved: true)));


        return services;
    }
}
