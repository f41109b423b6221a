/*
 * Provides the Rhino dockable panel that hosts the WPF/WinForms NoodleView inside Eto. Two static
 * caches link the instances: noodleViewContent, the WPF wrapper built once, and panels, the Eto
 * wrapper reused until a panel is disposed. A later panel then wraps the same WPF content again
 * after detaching it from its old parent. Construction errors are logged and leave the panel
 * without content.
 */
using Eto.Forms;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Rhino.Utilities;
using System;
using Wpf = System.Windows.Controls;

namespace Zalsavex.Plugin.Rhino.UI;

[System.Runtime.InteropServices.Guid("52ca28e2-5ec4-4435-acfc-d675e11626e2")]
public class ZalsavexPanel : Panel
{
    /// <summary>
    /// Shared by all instances; clearing it on dispose makes the next panel build a fresh Eto
    /// wrapper.
    /// </summary>
    private static Control? panels;
    /// <summary>
    /// Built once and never cleared here, so every panel shows the same NoodleView.
    /// </summary>
    private static Wpf.Control? noodleViewContent;
    private readonly ILogger<ZalsavexPanel> logger;

    public ZalsavexPanel()
    {
        logger = PluginFacade.GetLogger<ZalsavexPanel>();
        try
        {
            // If building fails, the exception is logged and Content stays unset.
            Content = GetContent();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "An unexpected exception during Plugin panel initialization.");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the Eto wrapper is dropped; the WPF content survives for reuse.
            panels = null;
        }

        base.Dispose(disposing);
    }

    private Control? GetContent()
    {
        if (panels is not null)
        {
            return panels;
        }

        logger.LogInformation("Initialize Plugin UI.");

        // The native (WPF) NoodleView pieces are created
        // once and reused across every ZalsavexPanel instance.
        if (noodleViewContent is null)
        {
            var appearanceTracker = PluginFacade.GetService<RhinoAppearanceTracker>();
            var noodleView = PluginFacade.GetService<Zalsavex.Plugin.UI.Views.NoodleView>();

            // The minimum size is 350×200 scaled for the screen DPI and is shared by the scroll
            // panel and the view.
            var minSize = new System.Drawing.Size(
                RhinoWindows.Forms.Dpi.ScaleInt(350),
                RhinoWindows.Forms.Dpi.ScaleInt(200)
            );
            // Because AutoScrollMinSize matches the view's minimum, a smaller panel shows
            // scrollbars instead of squeezing the view.
            var winFormsScrollPanel = new System.Windows.Forms.Panel
            {
                AutoScroll = true,
                Dock = System.Windows.Forms.DockStyle.Fill,
                AutoScrollMinSize = minSize,
            };

            noodleView.Content.MinimumSize = minSize;
            winFormsScrollPanel.Controls.Add(noodleView.Content);

            noodleViewContent = new Wpf.UserControl
            {
                Content = new System.Windows.Forms.Integration.WindowsFormsHost
                {
                    Child = winFormsScrollPanel,
                },
            };

            // Now that the WinForms child is parented, notify NoodleView.
            noodleView.NotifyHostAttached();

            // Sends the current light/dark mode so the newly built view starts with the matching
            // theme.
            Messenger.Send(new UIThemeChangedMessage(appearanceTracker.RunningInLightMode));
        }

        Wpf.Control nativeWpf = noodleViewContent;

        // The cached WPF content may still be attached to an earlier
        // parent; detach it before wrapping it again.
        EnsureDetachedFromParent(nativeWpf);

        // Wrap the WPF content in an Eto NativeControlHandler
        // for Eto to lay out.
        panels = new Control(new Eto.Wpf.Forms.Controls.NativeControlHandler(nativeWpf));
        return panels;
    }

    /// <summary>
    /// A WPF element can have only one parent, so it is unhooked from a ContentControl, Decorator
    /// or Panel. Any other parent type is only logged and stays attached.
    /// </summary>
    private void EnsureDetachedFromParent(Wpf.Control content)
    {
        if (content.Parent is null)
        {
            return;
        }

        switch (content.Parent)
        {
            case Wpf.ContentControl parentContent:
                parentContent.Content = null;
                break;
            case Wpf.Decorator parentDecorator:
                parentDecorator.Child = null;
                break;
            case Wpf.Panel parentPanel:
                parentPanel.Children.Remove(content);
                break;
            default:
                logger.LogWarning(
                    "Unsupported parent type {ParentType}, cannot detach.",
                    content.Parent.GetType().FullName
                );
                break;
        }
    }
}
