using System;
using System.Linq;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.UI.SyncStatus;

namespace Zalsavex.Plugin.Core.UI.ViewModels
{
    /// <summary>
    ///     Zalsavex listens for all the <see cref="SyncStatusInfoViewModel"/>s registered
    ///     in <see cref="SyncStatusInfoRegistry"/> and uses priority to decide which one
    ///     to show in the UI.
    /// </summary>
    public class SyncStatusAggregator : NotifyPropertyChangedBase, IDisposable
    {

        #region Fields

        private readonly SyncStatusInfoRegistry registry;

        private SyncStatusInfoViewModel current;

        #endregion

        #region Propeties

        /// <summary>
        ///     The current <see cref="SyncStatusInfoViewModel"/>. UI bind to this
        ///     property and listen <see cref="PropertyChanged"/> event.
        /// </summary>
        public SyncStatusInfoViewModel Current
        {
            get => current;
            private set
            {
                SetProperty(ref current, value, nameof(Current));
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        ///     Global singleton constructor.
        /// </summary>
        public SyncStatusAggregator()
        {
            // The registry is resolved once here, so this aggregator only ever follows that one
            // registry instance.
            registry = PluginHost.Instance.GetService<SyncStatusInfoRegistry>();
            // At construction a high-priority item is chosen regardless of its status; if none is
            // registered the shared NoStatus placeholder is shown.
            current = registry.Items.FirstOrDefault(IsHighPriority)
                ?? SyncStatusInfoViewModel.NoStatus;
            SubscribeToRegistryEvents();
        }

        #endregion

        #region Public Methods

        /// <inheritdoc />
        public void Dispose()
        {
            UnsubscribeFromRegistryEvents();
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Order of choice: an unfinished high-priority item, else the current item if still
        /// unfinished, else any unfinished item, else a finished high-priority item, else NoStatus.
        /// </summary>
        private void RegistryChanged(object sender, EventArgs e)
        {
            // First, prioritize high priority items which are not completed.
            var current = registry.Items.FirstOrDefault(x => IsHighPriority(x) && x.Status != SyncStatusState.Completed)
                ?? registry.Items.FirstOrDefault(IsHighPriority);
            // The local variable shadows the field; this checks the registry's first unfinished
            // high-priority item (else its first high-priority item), not the one being shown.
            if (current != null && current.Status != SyncStatusState.Completed)
            {
                Current = current;
                return;
            }

            // Keep current status if it's still in progress.
            if (Current != null && Current.Status != SyncStatusState.Completed)
            {
                // Returning here keeps an unfinished item on screen, so a newer low-priority item
                // cannot replace it.
                return;
            }

            // Next, pick a status in progress
            var inProgress = registry.Items.FirstOrDefault(x => x.Status != SyncStatusState.Completed);
            if (inProgress != null)
            {
                Current = inProgress;
                return;
            }

            // Finally, pick a high priority item completed, if any
            if (current != null)
            {
                Current = current;
                return;
            }

            // Clear to no status
            Current = SyncStatusInfoViewModel.NoStatus;
        }

        /// <summary>
        /// Any property change on any registered item, including Text or Tooltip, reruns the full
        /// selection.
        /// </summary>
        private void RegistryStatusChanged(object sender, Events.EventArgs<SyncStatusInfoViewModel> e)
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

        /// <summary>
        /// Equality is by value, so a priority built as new SyncStatusPriority(0) also counts as
        /// high.
        /// </summary>
        private static bool IsHighPriority(SyncStatusInfoViewModel info)
        {
            return info.Priority == SyncStatusPriority.High;
        }
        #endregion
    }
}
