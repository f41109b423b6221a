/*
 * Provides Revit's dockable pane by hosting a WinForms control from NoodleView inside this WPF
 * UserControl through a WindowsFormsHost. The constructor requires the view's Data to be a
 * NoodleViewModel and hooks MouseUp on the hosted control. A mouse-up then runs the active
 * project's cancel command when it can run. Dispose removes that handler.
 */
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.UI.Views;
using System.Windows;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;

namespace Zalsavex.Plugin.Revit.UI;

internal class ZalsavexPane : UserControl, IDockablePaneProvider, IDisposable
{
    private const int MinimumWidth = 350;

    private readonly NoodleView noodleView;
    
    public NoodleViewModel NoodleViewModel { get; }

    /// <summary>
    /// The type check comes before the MouseUp subscription, so a wrong Data type throws before any
    /// handler is attached.
    /// </summary>
    public ZalsavexPane(NoodleView noodleView, ILogger<ZalsavexPane> logger)
    {
        this.noodleView = noodleView;
        
        if (noodleView.Data is not NoodleViewModel noodleViewModel)
        {
            throw new InvalidCastException("Noodle ViewModel type invalid.");
        }

        NoodleViewModel = noodleViewModel;

        noodleView.Content.MouseUp += OnMouseUp;
        
        var host = new WinForms.Integration.WindowsFormsHost()
        {
            Child = noodleView.Content
        };
        
        // This is called only after the host exists and its Child is set, and before the host
        // becomes this control's Content.
        noodleView.NotifyHostAttached();

        Content = host;

        logger.LogDebug("ZalsavexPane is initialized.");
    }

    /// <summary>
    /// Revit receives this control as the pane content, with a minimum width of 350.
    /// </summary>
    public void SetupDockablePane(DockablePaneProviderData data)
    {
        data.ThrowIfNull(nameof(data));

        data.FrameworkElement = this;
        data.InitialState = new DockablePaneState
        {
            MinimumWidth = MinimumWidth
        };
    }

    /// <summary>
    /// Only the MouseUp handler is detached. The host and the view are not disposed here.
    /// </summary>
    public void Dispose()
    {
        noodleView.Content.MouseUp -= OnMouseUp;
        GC.SuppressFinalize(this);
    }
    
    private void OnMouseUp(object? sender, WinForms.MouseEventArgs e)
    {
        // Every step in the chain is null-conditional, so nothing happens when there is no active
        // project or no cancel command.
        NoodleViewModel?.ActiveProjectViewModel?.CancelCommand?.ExecuteIfCan();
    }
}
