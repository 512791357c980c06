namespace Cydario.RemoteControl;

/// <summary>
/// A key combination that the viewer keeps for itself: it is matched before queueing and never
/// reaches the host. ScanCode is in the scancode1 key space.
/// </summary>
public sealed record LocalShortcut(string Name, int ScanCode, bool Extended, ControlModifiers Modifiers);
