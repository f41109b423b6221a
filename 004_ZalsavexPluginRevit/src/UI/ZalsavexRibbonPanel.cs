/*
 * Creates the plugin's ribbon tab and panel when Revit starts, and adds one push button that runs
 * ZalsavexPaneCmd to toggle the main pane. The button is kept so that UpdatePaneToggleState can
 * switch its label between the show and hide texts.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using System.Windows.Media.Imaging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Resources;

// ReSharper disable InconsistentNaming

namespace Zalsavex.Plugin.Revit.UI;

internal class ZalsavexRibbonPanel
{
    /// <summary>
    /// Null until FillAlmetiaRibbon adds the button; UpdatePaneToggleState dereferences it without
    /// a check.
    /// </summary>
    private PushButton? paneToggleButton;

    public ZalsavexRibbonPanel(UIControlledApplication uiControlledApplication)
    {
        uiControlledApplication.ThrowIfNull(nameof(uiControlledApplication));

        // The tab has to exist before CreateRibbonPanel, which places the panel on a tab by name;
        // both use the same title string.
        _ = uiControlledApplication.CreateRibbonTab(UIStrings.MainTab_Title);
        RibbonPanel ribbonPanel = uiControlledApplication.CreateRibbonPanel(
            UIStrings.MainTab_Title,
            UIStrings.MainPlugin_Title);

        paneToggleButton = null;

        this.FillAlmetiaRibbon(ribbonPanel);
    }

    /// <summary>
    /// Updates the paneToggleButton text based on visibility state.
    /// </summary>
    public void UpdatePaneToggleState(bool visible)
    {
        paneToggleButton!.ItemText = visible
            ? UIStrings.RibbonButton_MainPane_Hide
            : UIStrings.RibbonButton_MainPane_Show;
    }

    private void FillAlmetiaRibbon(RibbonPanel ribbonPanel)
    {
        // Revit loads the command by this assembly path and the full type name below.
        string executablePath = Assembly.GetExecutingAssembly().Location;
        BitmapImage zalsavexIcon32 = Utilities.ReadBitmapImage(Icons.zalsavexIcon32);
        BitmapImage zalsavexIcon16 = Utilities.ReadBitmapImage(Icons.zalsavexIcon16);

        var toggleButtonData = new PushButtonData(
            Commands.ZalsavexPlugin,
            UIStrings.RibbonButton_MainPane_Hide,
            executablePath,
            typeof(ZalsavexPaneCmd).FullName);

        // If AddItem returns anything other than a PushButton, paneToggleButton stays null.
        if (ribbonPanel.AddItem(toggleButtonData) is PushButton button)
        {
            // Revit asks the availability class when this button may be enabled, instead of
            // enabling it always.
            button.AvailabilityClassName = typeof(CmdAvailabilityDefault).FullName;
            button.LargeImage = zalsavexIcon32;
            button.Image = zalsavexIcon16;
            button.ToolTip = UIStrings.RibbonButton_Tooltip_MainAlmetiaPane;

            this.paneToggleButton = button;
        }
    }
}
