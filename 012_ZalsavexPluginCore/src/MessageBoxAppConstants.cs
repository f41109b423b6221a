namespace Zalsavex.Plugin.Core;

/// <summary>
/// Event names shared with the message box web view; they must match the names the web page uses.
/// </summary>
public static class MessageBoxAppConstants
{
    // Plugin -> WebView
    public const string PluginAppMountedEvent = "pluginAppMountedEvent";
    public const string MessageBoxCloseEvent = "messageBoxCloseEvent";
    public const string MessageBoxButtonClickEvent = "messageBoxButtonClickEvent";

    // WebView -> Plugin
    // This is a nasty fix to a WebView problem where setting the input's value attribute
    // to a custom value (e.g. updating the initial text) results in the onchanged event being fired. To get
    // around this issue for now we send down 2 events, Changed and SendSetInputValueChangedEvent, and keep track
    // of which event was sent down last so we can ignore the incorrect one.
    public const string SendSetInputValueChangedEvent = "messageBoxSendSetInputValueChangedEvent";
}
