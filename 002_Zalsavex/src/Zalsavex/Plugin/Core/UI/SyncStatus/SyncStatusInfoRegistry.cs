/*
 * Holds sync status view models keyed by Id and reports membership and property changes. Register
 * and Unregister raise Changed. Any PropertyChanged from a registered item is re-raised as
 * StatusChanged, carrying that item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zalsavex.Plugin.Core.UI.ViewModels;

namespace Zalsavex.Plugin.Core.UI.SyncStatus
{
    public class SyncStatusInfoRegistry
    {

        #region Fields

        /// <summary>
        /// One entry per Id; a second registration with the same Id is rejected.
        /// </summary>
        private readonly Dictionary<Guid, SyncStatusInfoViewModel> registry
            = new Dictionary<Guid, SyncStatusInfoViewModel>();

        #endregion

        #region Events

        public event EventHandler<Events.EventArgs<SyncStatusInfoViewModel>> StatusChanged;
        public event EventHandler Changed;

        #endregion

        #region Properties
        /// <summary>
        /// A live view over the dictionary's values rather than a snapshot.
        /// </summary>
        public IEnumerable<SyncStatusInfoViewModel> Items => registry.Values;
        #endregion

        #region Public Methods

        public void Register(SyncStatusInfoViewModel info)
        {
            if (registry.ContainsKey(info.Id))
            {
                // A duplicate Id throws even when the instance is the same one.
                throw new InvalidOperationException("Already registered");
            }
            registry[info.Id] = info;
            // Subscribing here means every property setter on the item, such as Status or Text,
            // leads to a StatusChanged event.
            info.PropertyChanged += InfoPropertyChanged;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Unregister(SyncStatusInfoViewModel info)
        {
            // The lookup is by Id, so an unknown Id is ignored. The stored instance is the one
            // unsubscribed, even if a different instance with the same Id was passed in.
            if (!registry.TryGetValue(info.Id, out var item))
            {
                return;
            }
            item.PropertyChanged -= InfoPropertyChanged;
            registry.Remove(info.Id);
            Changed?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Private Methods
        private void InfoPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is SyncStatusInfoViewModel info))
            {
                return;
            }
            // Raised once for each property change, so a method that sets several properties
            // produces several events.
            StatusChanged?.Invoke(this, new Events.EventArgs<SyncStatusInfoViewModel>(info));
        }

        #endregion
    }
}
