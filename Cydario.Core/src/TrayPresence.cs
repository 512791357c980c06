/*
 * Collapses the connection and microphone flags into one tray icon state, and returns a record
 * holding the chosen kind alongside the effective flags.
 */
namespace Cydario.Core;

/// Tray icon presence: Kind is the single icon state resolved from the flags
/// (one state per resolve — states never share an icon, so there's no stacking).
public sealed record TrayPresence(
    TrayPresenceKind Kind,
    bool Connected,
    bool Muted,
    bool Deafened,
    bool Speaking,
    bool Unread)
{
    /// Single icon state from bools. Deafened/Muted → Muted (slash), Deafened
    /// overrides → Deafened (headphone-slash); priority Deafened>Muted;
    /// Speaking only when unmuted; Unread only while disconnected.
    public static TrayPresence Resolve(bool connected, bool muted, bool deafened, bool speaking, bool unread)
    {
        // Effective flags are forced false while disconnected, but Connected and Unread are stored
        // as given; e.g. connected, deafened and speaking gives mutedState and deafState true,
        // speakState false, and kind Deafened.
        var mutedState = (connected && (muted || deafened));
        var deafState = (connected && deafened);
        var speakState = (connected && !mutedState) && speaking;
        var kind = !connected
            ? (unread ? TrayPresenceKind.Unread : TrayPresenceKind.Disconnected)
            : deafState ? TrayPresenceKind.Deafened
            : mutedState ? TrayPresenceKind.Muted
            : speakState ? TrayPresenceKind.Speaking
            : TrayPresenceKind.Connected;
        return new TrayPresence(kind, connected, mutedState, deafState, speakState, unread);
    }
}
