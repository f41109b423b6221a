/*
 * Registers one shared organization state registry keyed by organization GUID; new entries start
 * as not removed, and removed or cleared entries get a state marked as removed.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Zalsavex.Plugin.Core.State
{
    internal static class StateServices
    {
        public static IServiceCollection AddState(this IServiceCollection services)
        {
            services.AddSingleton(sp => new StateRegistry<Guid, OrganizationState>(
                factory: i => new OrganizationState(i),
                removedFactory: i => new OrganizationState(i, true)));

            return services;
        }
    }
}
