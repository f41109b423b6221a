namespace Zalsavex.Plugin.Revit.UI;

/// <summary>
/// Sends keys to Revit's window, the way a user would press them.
/// </summary>
internal static class KeySender
{
    /// <summary>
    /// Two Escape presses: Revit ends the pick or edit command that runs, whatever its step.
    /// </summary>
    public static void DoubleEscape() => System.Windows.Forms.SendKeys.SendWait("{ESC}{ESC}");
}
