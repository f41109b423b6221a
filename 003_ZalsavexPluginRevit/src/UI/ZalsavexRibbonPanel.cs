using System.Reflection;
using Autodesk.Revit.UI;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Revit.UI
{
    /// <summary>A panel on the ribbon which holds the button toggling the main pane.</summary>
    internal class ZalsavexRibbonPanel
    {
        private PushButton paneToggleButton;

        /// <summary>Initializes a new instance of the <see cref="ZalsavexRibbonPanel"/> class.</summary>
        /// <param name="uiControlledApplication">The UI controlled application.</param>
        public ZalsavexRibbonPanel(UIControlledApplication uiControlledApplication)
        {
            uiControlledApplication.ThrowIfNull();
            uiControlledApplication.CreateRibbonTab(UIStrings.MainTab_Title);
            var createRibbonPanel = uiControlledApplication.CreateRibbonPanel(
                UIStrings.MainTab_Title, UIStrings.MainPlugin_Title);
            // Stays null if the ribbon does not hand back a PushButton, and UpdatePaneToggleState
            // then throws on it.
            this.paneToggleButton = null;

            this.FillAlmetiaRibbon(createRibbonPanel);
        }

        /// <summary>
        /// Updates the pane toggle state.
        /// </summary>
        /// <param name="visible">if set to <c>true</c> the toggle will hide the pane (i.e. - it is visible now).</param>
        public void UpdatePaneToggleState(bool visible)
        {
            // The label names the next action: a visible pane shows the hide text.
            this.paneToggleButton.ItemText = visible ? UIStrings.RibbonButton_MainPane_Hide : UIStrings.RibbonButton_MainPane_Show;
        }

        private void FillAlmetiaRibbon(RibbonPanel ribbonPanel)
        {
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            var icon32 = Utilities.ReadBitmapImage(Icons.zalsavexIcon32);
            var icon16 = Utilities.ReadBitmapImage(Icons.zalsavexIcon16);

            // The button starts with the hide text, which assumes the pane is shown when the
            // ribbon is built.
            var pbData1 = new PushButtonData(
                   name: Commands.ZalsavexPlugin,
                   text: UIStrings.RibbonButton_MainPane_Hide,
                   assemblyName: assemblyLocation,
                   className: typeof(ZalsavexPaneCmd).FullName);
            // The button runs ZalsavexPaneCmd, located by the assembly path and full type name given
            // here.
            var pbMainUI = ribbonPanel.AddItem(pbData1) as PushButton;

            if (pbMainUI != null)
            {
                // The availability class decides when the host enables the button.
                pbMainUI.AvailabilityClassName = typeof(CmdAvailabilityDefault).FullName;
                pbMainUI.LargeImage = icon32;
                pbMainUI.Image = icon16;
                pbMainUI.ToolTip = UIStrings.RibbonButton_Tooltip_MainAlmetiaPane;

                this.paneToggleButton = pbMainUI;
            }

            // The comment and document commands: placing a comment needs a streamed document
            // (CmdAvailabilityComment); the others an open document (CmdAvailabilityDefault).
            AddCommandButton(ribbonPanel, Commands.AddComment, UIStrings.RibbonButton_AddComment, typeof(PlaceCommentCmd), typeof(CmdAvailabilityComment), icon32, icon16);
            AddCommandButton(ribbonPanel, nameof(DisconnectDocCmd), UIStrings.RibbonButton_DisconnectDoc, typeof(DisconnectDocCmd), typeof(CmdAvailabilityDefault), icon32, icon16);
            AddCommandButton(ribbonPanel, nameof(ReadMetadataCmd), UIStrings.RibbonButton_ReadMetadata, typeof(ReadMetadataCmd), typeof(CmdAvailabilityDefault), icon32, icon16);
            AddCommandButton(ribbonPanel, nameof(WriteMetadataCmd), "Write metadata", typeof(WriteMetadataCmd), typeof(CmdAvailabilityDefault), icon32, icon16);
        }

        private static void AddCommandButton(RibbonPanel ribbonPanel, string name, string text, System.Type command, System.Type availability,
            System.Windows.Media.ImageSource largeImage, System.Windows.Media.ImageSource image)
        {
            if (ribbonPanel.AddItem(new PushButtonData(name, text, Assembly.GetExecutingAssembly().Location, command.FullName)) is PushButton button)
            {
                button.AvailabilityClassName = availability.FullName;
                button.LargeImage = largeImage;
                button.Image = image;
            }
        }
    }
}
