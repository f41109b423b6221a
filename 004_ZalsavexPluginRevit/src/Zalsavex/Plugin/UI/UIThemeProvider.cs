/*
 * Holds whether the light theme is active, starting true and updated from each
 * UIThemeChangedMessage.
 */
using Zalsavex.Plugin.Core.Messaging;

namespace Zalsavex.Plugin.UI;

public class UIThemeProvider
{
    public bool IsLightTheme { get; private set; } = true;

    public UIThemeProvider()
    {
        Messenger.Register(this, (UIThemeChangedMessage m) => { IsLightTheme = m.IsLightTheme; });
    }
}
