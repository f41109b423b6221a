/*
 * Tracks one SyncStatusInfo from the shared registry as Current, the entry to show. It takes the
 * registry from PluginHost at construction. It picks Current again whenever the registry adds or
 * removes an entry or any entry raises a property change. Dispose must be called to detach those
 * handlers from the shared registry.
 */
using System;
using System.Linq;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Models;

namespace Zalsavex.Plugin.Core.SyncStatus
{
    public class SyncStatusAggregator : NotifyPropertyChangedBase, IDisposable
    {
        private readonly SyncStatusInfoRegistry registry;
        private SyncStatusInfo current;

        public SyncStatusInfo Current
        {
            get => current;
            private set => SetProperty(ref current, value);
        }

        public SyncStatusAggregator()
        {
            registry = PluginHost.Instance.GetService<SyncStatusInfoRegistry>();

            // The first pick ignores Status: it takes the first High entry, even a Completed one,
            // else NoStatus. First follows the registry's enumeration order.
            current = registry.Items.FirstOrDefault(IsHighPriority) ?? SyncStatusInfo.NoStatus;

            SubscribeToRegistryEvents();
        }

        public void Dispose()
        {
            UnsubscribeFromRegistryEvents();
            GC.SuppressFinalize(this);
        }

        private void RegistryChanged(object? sender, EventArgs e)
        {
            // Prefers a High entry that is still unfinished. It falls back to a Completed High
            // one, which can still become Current in the last step.
            var newHighPriority = registry.Items.FirstOrDefault(x => IsHighPriority(x) && x.Status != SyncStatusState.Completed)
                ?? registry.Items.FirstOrDefault(IsHighPriority);
            if (newHighPriority is not null && newHighPriority.Status != SyncStatusState.Completed)
            {
                Current = newHighPriority;
                return;
            }

            // A non-Completed Current is kept over other unfinished entries. Example: A is High
            // and Completed, Current is B (Running), and C is Running, so B stays.
            if (Current is not null && Current.Status != SyncStatusState.Completed)
            {
                return;
            }

            var newMedPriority = registry.Items.FirstOrDefault(x => x.Status != SyncStatusState.Completed);
            Current = newMedPriority ?? newHighPriority ?? SyncStatusInfo.NoStatus;
        }

        private void RegistryStatusChanged(object? sender, Events.EventArgs<SyncStatusInfo> e)
        {
            RegistryChanged(this, EventArgs.Empty);
        }

        private void SubscribeToRegistryEvents()
        {
            registry.Changed += RegistryChanged;
            registry.StatusChanged += RegistryStatusChanged;
        }

        private void UnsubscribeFromRegistryEvents()
        {
            registry.Changed -= RegistryChanged;
            registry.StatusChanged -= RegistryStatusChanged;
        }

        private static bool IsHighPriority(SyncStatusInfo info) => info.Priority == SyncStatusPriority.High;
    }
}
