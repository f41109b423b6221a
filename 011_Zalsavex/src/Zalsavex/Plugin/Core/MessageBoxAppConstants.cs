/*
 * String event names for the message box app. The mounted-event string is the same as the one in
 * CanvasAppConstants.
 */
namespace Zalsavex.Plugin.Core;

public static class MessageBoxAppConstants
{
    public const string PluginAppMountedEvent = "pluginAppMountedEvent";
    public const string MessageBoxCloseEvent = "messageBoxCloseEvent";
    public const string MessageBoxButtonClickEvent = "messageBoxButtonClickEvent";
    public const string SendSetInputValueChangedEvent = "messageBoxSendSetInputValueChangedEvent";
}
