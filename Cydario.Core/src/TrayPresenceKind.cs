/*
 * The single tray icon state that TrayPresence.Resolve picks from the connection and microphone flags.
 */
namespace Cydario.Core;

public enum TrayPresenceKind
{
    Disconnected,
    Unread,
    Connected,
    Speaking,
    Muted,
    Deafened
}
