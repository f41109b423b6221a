/*
 * Enumerates the notifications client's connection states, keeping normal and error closures
 * apart.
 */
namespace Zalsavex.Plugin.Core.Notifications;

public enum NotificationsClientState
{
    Disconnected,
    Connected,
    Reconnecting,
    ConnectionClosed,
    ConnectionClosedError,
    NotConnected
}
