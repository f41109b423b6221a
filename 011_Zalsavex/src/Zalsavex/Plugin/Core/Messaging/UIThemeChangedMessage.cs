namespace Zalsavex.Plugin.Core.Messaging
{
    /// <summary>
    /// A message that gets sent when the host switches between light and dark theme.
    /// </summary>
    public class UIThemeChangedMessage
    {
        public bool IsLightTheme { get; }

        public UIThemeChangedMessage(bool isLightTheme)
        {
            IsLightTheme = isLightTheme;
        }
    }
}
