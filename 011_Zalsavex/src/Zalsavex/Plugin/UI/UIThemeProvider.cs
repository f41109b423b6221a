/*
 * Tracks the current theme from UIThemeChangedMessage broadcasts, assuming a light theme until the
 * first message arrives.
 */
using Zalsavex.Plugin.Core.Messaging;

namespace Zalsavex.Plugin.UI
{
    public class UIThemeProvider
    {
        public bool IsLightTheme { get; private set; } = true;

        public UIThemeProvider()
        {
            Messenger.Register<UIThemeChangedMessage>(this, (UIThemeChangedMessage m) =>
            {
                IsLightTheme = m.IsLightTheme;
            });
        }
    }
}
