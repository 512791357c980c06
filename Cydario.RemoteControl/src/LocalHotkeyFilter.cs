namespace Cydario.RemoteControl;

/// <summary>
/// The viewer's local shortcuts. A key that matches one is consumed locally, so the combination
/// that ends control cannot be swallowed by the remote desktop.
/// </summary>
public sealed class LocalHotkeyFilter
{
    /// <summary>
    /// Ctrl+Alt+F12 releases control; F12 is scan code 0x58 without a prefix.
    /// </summary>
    public static readonly LocalShortcut ReleaseControl =
        new("release-control", 0x58, false, ControlModifiers.Control | ControlModifiers.Alt);

    private readonly LocalShortcut[] _shortcuts = [ReleaseControl];

    /// <summary>
    /// Returns the shortcut with exactly this key and modifiers, or null when the key belongs to
    /// the host.
    /// </summary>
    public LocalShortcut? Match(int scanCode, bool extended, ControlModifiers modifiers)
    {
        foreach (var shortcut in _shortcuts)
        {
            if (shortcut.ScanCode == scanCode && shortcut.Extended == extended && shortcut.Modifiers == modifiers)
                return shortcut;
        }
        return null;
    }
}
