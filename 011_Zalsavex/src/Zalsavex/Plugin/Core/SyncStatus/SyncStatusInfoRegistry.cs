/*
 * Keeps status entries keyed by Id and relays their changes. Changed fires after each add or
 * removal, and StatusChanged fires after any property change of a registered entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zalsavex.Plugin.Core.Events;

namespace Zalsavex.Plugin.Core.SyncStatus
{
    public class SyncStatusInfoRegistry
    {
        private readonly Dictionary<Guid, SyncStatusInfo> registry = new();

        public event EventHandler<EventArgs<SyncStatusInfo>>? StatusChanged;

        public event EventHandler? Changed;

        /// <summary>
        /// Live view of the dictionary's values; changing the registry while a caller enumerates it
        /// makes that enumeration throw.
        /// </summary>
        public IEnumerable<SyncStatusInfo> Items => registry.Values;

        public void Register(SyncStatusInfo info)
        {
            if (registry.ContainsKey(info.Id))
            {
                throw new InvalidOperationException("Already registered");
            }

            registry[info.Id] = info;

            info.PropertyChanged += InfoPropertyChanged;

            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Unregister(SyncStatusInfo info)
        {
            if (!registry.TryGetValue(info.Id, out var targetInfo))
            {
                return;
            }

            // The handler is detached from the stored instance, which may be a different object
            // from the argument that shares its Id.
            targetInfo.PropertyChanged -= InfoPropertyChanged;
            registry.Remove(info.Id);

            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void InfoPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not SyncStatusInfo info) return;

            StatusChanged?.Invoke(this, new EventArgs<SyncStatusInfo>(info));
        }
    }
}
