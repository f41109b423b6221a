/*
 * Hosts the Noodle view's Windows Forms content inside a WPF user control that Revit uses as a
 * dockable pane. The constructor requires the view's data to be a NoodleViewModel and wires a
 * mouse-up handler. It then wraps the content in a WindowsFormsHost and only afterwards tells the
 * view it is attached. Dispose removes the handler again.
 */
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.UI.Views;

namespace Zalsavex.Plugin.Revit.UI
{
    internal class ZalsavexPane : UserControl, IDockablePaneProvider, IDisposable
    {
        private const int MinimumWidth = 350;
        private readonly NoodleView noodleView;
        public NoodleViewModel NoodleViewModel { get; }

        public ZalsavexPane(NoodleView noodleView, ILogger<ZalsavexPane> logger)
        {
            this.noodleView = noodleView;
            // Null data or any other type makes construction throw, so NoodleViewModel is set
            // whenever a pane exists.
            if (noodleView.Data is not NoodleViewModel vm)
            {
                throw new InvalidCastException($"Noodle ViewModel type invalid.");
            }

            this.NoodleViewModel = vm;
            this.noodleView.Content.MouseUp += this.OnMouseUp;

            var vehost = new WindowsFormsHost
            {
                Child = this.noodleView.Content,
            };
            this.noodleView.NotifyHostAttached();
            this.Content = vehost;

            logger.LogDebug($"{nameof(ZalsavexPane)} is initialized.");
        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.ThrowIfNull();
            // Revit receives this control as the pane content, with the MinimumWidth constant as
            // its lower width bound.
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState
            {
                MinimumWidth = MinimumWidth,
            };
        }

        public void Dispose()
        {
            this.noodleView.Content.MouseUp -= this.OnMouseUp;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A mouse-up anywhere in the hosted content runs the active project's CancelCommand
        /// through ExecuteIfCan, and each missing link in the chain simply returns.
        /// </summary>
        private void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            var vm = this.NoodleViewModel;
            if (vm == null)
            {
                return;
            }

            var projvm = vm.ActiveProjectViewModel;
            if (projvm == null)
            {
                return;
            }

            var command = projvm.CancelCommand;
            if (command == null)
            {
                return;
            }

            command.ExecuteIfCan();
        }
    }
}
