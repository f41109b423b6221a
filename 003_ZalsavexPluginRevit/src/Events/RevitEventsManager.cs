/*
 * Attaches the plugin's handlers to Revit application events and detaches them again.
 * SubscribeRevitAppEvents hooks initialization, dockable-pane visibility, theme and selection
 * handlers directly, and passes document-level subscriptions for both the controlled and the UI
 * application to RevitDocumentEvents. UnsubscribeRevitAppEvents removes the same set in the same
 * order. RevitContext.UiApplication must already be set when either method runs, because both
 * dereference it. Three of the four handlers wrap their work in try/catch and log failures as
 * critical instead of letting them propagate to Revit; the theme handler has no such guard.
 */
namespace Zalsavex.Plugin.Revit.Events
{
    using System;
    using Autodesk.Revit.DB.Events;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Events;
    using Microsoft.Extensions.Logging;
    using Zalsavex.Plugin.Core;
    using Zalsavex.Plugin.Core.Hosting;
    using Zalsavex.Plugin.Core.Messaging;
    using Zalsavex.Plugin.Revit.Integration;
    using Zalsavex.Plugin.Revit.Managers;
    using Zalsavex.Plugin.Revit.UI;


    /// <summary>
    /// Holds the collaborators the event handlers forward to: pane state validation, the ribbon
    /// toggle, and the active document's comment graphics.
    /// </summary>
    internal sealed class RevitEventsManager
    {
        private readonly UIControlledApplication uiControlledApplication;
        private readonly RevitDocumentLifecycleManager docLifecycleManager;
        private readonly LateLoadHandler lateLoadHandler;
        private readonly RevitDocumentEvents revitDocumentEvents;
        private readonly DocumentStateManager documentStateManager;
        private readonly ZalsavexRibbonPanel zalsavexRibbonPanel;
        private readonly ZalsavexPluginLocator zalsavexPluginLocator;
        private readonly ILogger<RevitEventsManager> logger;

        /// <summary>
        /// Each argument passes through ThrowIfNull, and the value it returns is what gets stored.
        /// </summary>
        public RevitEventsManager(
            UIControlledApplication uiControlledApplication,
            RevitDocumentLifecycleManager docLifecycleManager,
            LateLoadHandler lateLoadHandler,
            RevitDocumentEvents revitDocumentEvents,
            DocumentStateManager documentStateManager,
            ZalsavexRibbonPanel zalsavexRibbonPanel,
            ZalsavexPluginLocator zalsavexPluginLocator,
            ILogger<RevitEventsManager> logger)
        {
            this.uiControlledApplication = uiControlledApplication.ThrowIfNull(nameof(uiControlledApplication));
            this.docLifecycleManager = docLifecycleManager.ThrowIfNull(nameof(docLifecycleManager));
            this.lateLoadHandler = lateLoadHandler.ThrowIfNull(nameof(lateLoadHandler));
            this.revitDocumentEvents = revitDocumentEvents.ThrowIfNull(nameof(revitDocumentEvents));
            this.documentStateManager = documentStateManager.ThrowIfNull(nameof(documentStateManager));
            this.zalsavexRibbonPanel = zalsavexRibbonPanel.ThrowIfNull(nameof(zalsavexRibbonPanel));
            this.zalsavexPluginLocator = zalsavexPluginLocator.ThrowIfNull(nameof(zalsavexPluginLocator));
            this.logger = logger.ThrowIfNull(nameof(logger));
        }

        /// <summary>
        /// Call once per session: C# events accept the same delegate more than once, so a second
        /// call would make every handler run twice per event.
        /// </summary>
        public void SubscribeRevitAppEvents()
        {
            // Register static events (not depending on something)
            this.uiControlledApplication.ControlledApplication.ApplicationInitialized += this.OnApplicationInitialized;

            // Document-level events are subscribed by RevitDocumentEvents rather than here, so the
            // two subscribe calls and the two unsubscribe calls must stay paired.
            this.revitDocumentEvents.SubscribeControlledApplication(this.uiControlledApplication);

            this.uiControlledApplication.DockableFrameVisibilityChanged += this.OnDockableFrameVisibilityChanged;
            this.uiControlledApplication.ThemeChanged += this.OnRevitThemeChanged;

            // Subscribe to the UI app events.
            this.revitDocumentEvents.SubscribeUIApplication(RevitContext.UiApplication);

            // Subscribe to selection-changed events.
            RevitContext.UiApplication.SelectionChanged += this.OnSelectionChanged;
        }

        /// <summary>
        /// Mirrors SubscribeRevitAppEvents; removing a delegate that was never added is a no-op for
        /// C# events.
        /// </summary>
        public void UnsubscribeRevitAppEvents()
        {
            // Unregister static events (not depending on something)
            this.uiControlledApplication.ControlledApplication.ApplicationInitialized -= this.OnApplicationInitialized;

            // Unsubscribe from `ControlledApplication` events.
            this.revitDocumentEvents.UnsubscribeControlledApplication(this.uiControlledApplication);

            this.uiControlledApplication.DockableFrameVisibilityChanged -= this.OnDockableFrameVisibilityChanged;
            this.uiControlledApplication.ThemeChanged -= this.OnRevitThemeChanged;

            // Unsubscribe from the UI app events.
            this.revitDocumentEvents.UnsubscribeUIApplication(RevitContext.UiApplication);

            // Unsubscribe selection-change events
            RevitContext.UiApplication.SelectionChanged -= this.OnSelectionChanged;
        }

        /// <summary>
        /// Runs once Revit finishes starting and fixes up the saved dockable pane state.
        /// </summary>
        private void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            this.logger.LogDebug("{HandlerName}.", nameof(this.OnApplicationInitialized));

            try
            {
                // When a late add-in UI refresh is pending, pane validation is left to that path
                // and skipped here.
                if (!this.lateLoadHandler.IsLateAddinUIRefreshPending)
                {
                    // Reset the dockable pane at startup saved state
                    // to prevent a vanishing Zalsavex pane on the splash screen.
                    this.docLifecycleManager.ValidateDockablePaneState(PluginFacade.ZalsavexPaneId);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so it never reaches Revit's event
                // dispatch.
                this.logger.LogCritical(ex, "{HandlerName} exception:", nameof(this.OnApplicationInitialized));
            }
        }

        private void OnDockableFrameVisibilityChanged(object sender, DockableFrameVisibilityChangedEventArgs e)
        {
            // PaneId is read with ?. so a pane event without an id still logs, printing an empty
            // value.
            this.logger.LogDebug(
                "{HandlerName}, {PaneId} visibility is changed to \"{VisibilityState}\".",
                nameof(this.OnDockableFrameVisibilityChanged),
                e.PaneId?.Guid,
                e.DockableFrameShown);

            try
            {
                // Only the Zalsavex pane updates the ribbon toggle and sends the visibility message;
                // other panes are only logged.
                if (e.PaneId == PluginFacade.ZalsavexPaneId)
                {
                    // Sets the ribbon toggle to the pane's actual shown state, whatever caused the
                    // change.
                    this.zalsavexRibbonPanel.UpdatePaneToggleState(e.DockableFrameShown);

                    // Broadcasts the same shown flag to other listeners through Messenger.
                    Messenger.Send(new NoodlePanelVisibilityChangedMessage(e.DockableFrameShown));
                }
            }
            catch (Exception ex)
            {
                this.logger.LogCritical(ex, "{HandlerName} exception.", nameof(this.OnDockableFrameVisibilityChanged));
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The count is used only in the debug log line.
            var selectedElementsCount = e.GetSelectedElements().Count;
            this.logger.LogDebug("{HandlerName}, the selection contains {SelectionCount}.", nameof(this.OnSelectionChanged), selectedElementsCount);

            try
            {
                // Returns early when selection processing is switched off, or when the sender is a
                // UIApplication with no active UI document; if the sender is not a UIApplication
                // at all, the pattern fails and processing continues.
                if (!PluginFacade.ProcessSelection || (sender is UIApplication uiApplication && uiApplication.ActiveUIDocument == null))
                {
                    return;
                }

                // If no document state is active, the ?. makes this call do nothing.
                this.documentStateManager.Active?.CommentGraphicsManager.ValidateGraphics();
            }
            catch (Exception ex)
            {
                this.logger.LogCritical(ex, "{HandlerName} exception:", nameof(this.OnSelectionChanged));
            }
        }

        /// <summary>
        /// Only UI theme changes are forwarded; all other theme change types return at once.
        /// </summary>
        private void OnRevitThemeChanged(object _, ThemeChangedEventArgs e)
        {
            if (e.ThemeChangedType != ThemeType.UITheme)
            {
                return;
            }

            // The message flag is true for any theme other than Dark, so a dark theme sends false
            // and every other theme sends true.
            Messenger.Send(new UIThemeChangedMessage(UIThemeManager.CurrentTheme != UITheme.Dark));
        }
    }
}
