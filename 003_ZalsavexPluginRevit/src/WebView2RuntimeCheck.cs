/*
 * Checks whether the installed WebView2 runtime falls in a rejected version band and, if so, warns
 * the user through a Revit task dialog. Callers first call IsUnsupported, which returns a bool and
 * the detected version string, and then pass that string to ShowUnsupportedDialog. The dialog
 * offers two command links. One opens the download page as a new process, and the other copies a
 * prefilled handover message to the clipboard and confirms this in a second dialog. The three
 * constants are the only shared state, and they feed both the version check and every message
 * text.
 */
using Autodesk.Revit.UI;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Core.Utilities;
using Microsoft.Web.WebView2.Core;
using System.Windows;

namespace Zalsavex.Plugin.Revit
{
    internal static class WebView2RuntimeCheck
    {
        // WebView2 builds from 146.x (inclusive) up to, but not including,
        // 149.0.3992.0 are treated as unsupported.
        private const string MinimumUnsupportedVersion = "146.0.0.0";
        private const string FirstFixedVersion = "149.0.3992.0";
        private const string DownloadUrl = "https://developer.microsoft.com/en-us/microsoft-edge/webview2/";

        // Returns true when an affected WebView2 runtime (146.x - 148.x) is installed.
        // Returns false when the version is good, unknown, or cannot be detected (missing
        // runtime or P/Invoke failure), so callers can safely proceed in any failure mode.
        public static bool IsUnsupported(out string detectedVersion)
        {
            detectedVersion = null;

            // Test mode returns before any runtime query, so tests never reach the warning path.
            if (PluginFacade.IsTestMode)
            {
                return false;
            }

            try
            {
                // Passing null for both the folder and the options asks for the version of the
                // installed runtime instead of a fixed-version folder.
                detectedVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            }
            catch
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(detectedVersion))
            {
                return false;
            }

            try
            {
                return CoreWebView2Environment.CompareBrowserVersions(detectedVersion, MinimumUnsupportedVersion) >= 0
                    && CoreWebView2Environment.CompareBrowserVersions(detectedVersion, FirstFixedVersion) < 0;
            }
            catch
            {
                return false;
            }
        }

        public static void ShowUnsupportedDialog(string detectedVersion)
        {
            // A blank version is replaced by the localized unknown text. This substituted value is
            // also the one that reaches the clipboard message.
            string displayVersion = string.IsNullOrWhiteSpace(detectedVersion)
                ? UIStrings.WebView2Update_DetectedVersionUnknown
                : detectedVersion;

            // The resource format string must use placeholder 0 for the detected version, 1 for
            // the first fixed version, 2 for the lower bound and 3 for the download address. The
            // handover message uses the same order.
            string details = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                UIStrings.WebView2Update_DetailsFormat,
                displayVersion,
                FirstFixedVersion,
                MinimumUnsupportedVersion,
                DownloadUrl);

            var dialog = new TaskDialog(UIStrings.WebView2Update_DialogTitle)
            {
                MainIcon = TaskDialogIcon.TaskDialogIconWarning,
                TitleAutoPrefix = false,
                AllowCancellation = true,
                MainInstruction = UIStrings.WebView2Update_MainInstruction,
                MainContent = UIStrings.WebView2Update_MainContent,
                ExpandedContent = details,
                CommonButtons = TaskDialogCommonButtons.Close,
                DefaultButton = TaskDialogResult.Close
            };

            dialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink1,
                UIStrings.WebView2Update_CommandLink_UpdateNow_Title,
                UIStrings.WebView2Update_CommandLink_UpdateNow_Description);

            dialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink2,
                UIStrings.WebView2Update_CommandLink_ItManaged_Title,
                UIStrings.WebView2Update_CommandLink_ItManaged_Description);

            try
            {
                var result = dialog.Show();

                // Close, or dismissing the dialog because cancellation is allowed, matches no case
                // and does nothing.
                switch (result)
                {
                    case TaskDialogResult.CommandLink1:
                        ProcessUtilities.StartProcess(DownloadUrl);
                        break;
                    case TaskDialogResult.CommandLink2:
                        CopyItHandoverMessageToClipboard(displayVersion);
                        break;
                }
            }
            catch
            {
            }
        }

        private static void CopyItHandoverMessageToClipboard(string detectedVersion)
        {
            string message = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                UIStrings.WebView2Update_ItHandoverMessageFormat,
                detectedVersion,
                FirstFixedVersion,
                MinimumUnsupportedVersion,
                DownloadUrl);

            try
            {
                // A clipboard failure is ignored, and the confirmation below still displays the
                // full message in its expanded content.
                Clipboard.SetText(message);
            }
            catch
            {
            }

            var confirmation = new TaskDialog(UIStrings.WebView2Update_DialogTitle)
            {
                MainIcon = TaskDialogIcon.TaskDialogIconInformation,
                TitleAutoPrefix = false,
                MainInstruction = UIStrings.WebView2Update_ClipboardConfirmation_MainInstruction,
                MainContent = UIStrings.WebView2Update_ClipboardConfirmation_MainContent,
                ExpandedContent = message,
                CommonButtons = TaskDialogCommonButtons.Close,
                DefaultButton = TaskDialogResult.Close
            };

            try
            {
                confirmation.Show();
            }
            catch
            {
            }
        }
    }
}
