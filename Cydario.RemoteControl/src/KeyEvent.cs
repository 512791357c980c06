/*
 * Key press or release as a scancode, with an optional prefix byte and modifier flags.
 */
namespace Cydario.RemoteControl;

// ScanCode is an 8-bit scancode from the scancode1 key space.
public sealed record KeyEvent(
    long Seq,
    int ScanCode,
    ControlKeyPrefix Prefix,
    bool Down,
    ControlModifiers Modifiers) : ControlEvent(Seq)
{
    /// <summary>
    /// The flag maps to E0 or to no prefix, so this constructor cannot build an E1 key.
    /// </summary>
    public KeyEvent(long seq, int scanCode, bool extended, bool down, ControlModifiers modifiers)
        : this(seq, scanCode, extended ? ControlKeyPrefix.E0 : ControlKeyPrefix.None, down, modifiers)
    {
    }

    public override ControlEventKind Kind => ControlEventKind.Key;

    public bool Extended => Prefix == ControlKeyPrefix.E0;
}
