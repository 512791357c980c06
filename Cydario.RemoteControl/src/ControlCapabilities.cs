namespace Cydario.RemoteControl;

/// <summary>
/// The vocabulary of named capabilities, and which ones count (§4.7).
/// </summary>
/// <remarks>
/// <para>
/// <b>View, upload and shell are NOT in this vocabulary, and must not be added as
/// capabilities.</b> There are three reasons, and they rhyme.
/// </para>
/// <list type="number">
/// <item><description>
/// They are already file transfer and command execution with their own flags, and
/// <see cref="RemoteCapabilities.Negotiate"/> derives them as the intersection of two peers'
/// declarations. Restating them here gives the same fact two owners in two frames.
/// </description></item>
/// <item><description>
/// The disclosure is <b>common</b>. Mouse, keyboard and text are meaningful in every
/// application, so a traveller with no app installed can lose them: their answer silently
/// narrows, and the grant proceeds. A console acknowledgement is free on everyone else and
/// may never start a timer on a menu-less peer.
/// </description></item>
/// <item><description>
/// <b>The traveller is never the acknowledger</b> (§4.7.2). A traveller runs no application,
/// so the entire flow of disclosing screen, pointer and keystrokes to a remote operator has
/// no consenter on the far end. The path to that machine is the local operator's own
/// console; remote-control is that console's equal on what it refuses. A traveller, token in
/// URL or not, can acknowledge nothing and grant nothing.
/// </description></item>
/// </list>
/// <para>
/// <b>single-session exists and is not a capability</b> (§4.6.4). It travels inside
/// <c>control.request</c> as a named policy, <em>outside</em> this 7-bit set, and has no
/// wire name parsed from here. A word that already names a container behaviour must not
/// become a second spelling of the capability of the same name — that is the duplicate
/// owner again.
/// </para>
/// <para>
/// Present, and <b>not a capability either</b> (§4.9.1). Protocol, request correlation and
/// owner epoch form the control-request envelope and the server's ownership bookkeeping. Held
/// once there, they cannot drift from the two places they must always agree.
/// </para>
/// </remarks>
public static class ControlCapabilities
{
    /// <summary>Capabilities the host will <em>carry out</em> on the named grant.</summary>
    public const ControlCapability Implemented =
        ControlCapability.Mouse | ControlCapability.Keyboard |
        ControlCapability.Text | ControlCapability.MultiMonitor;

    /// <summary>Accepted in the protocol and carried out by nothing yet.</summary>
    public const ControlCapability Reserved =
        ControlCapability.Touch | ControlCapability.Pen | ControlCapability.E2E;

    /// <summary>What a consent reads as "may I use your mouse and keyboard" (§4.7.1).</summary>
    public const ControlCapability Usable = ControlCapability.Mouse | ControlCapability.Keyboard;

    /// <summary>
    /// <see cref="ControlCapability.E2E"/> names no mechanism yet (§4.9). A request asking
    /// for it alone says nothing about <em>how</em> the two ends are to share a key, and a
    /// grant that recognised it would only defer the refusal to a handshake that has not
    /// been designed.
    /// </summary>
    public const ControlCapability MutuallyRequired = ControlCapability.E2E;

    /// <summary>Plus-joined for audit lines and the wire summary. Never empty.</summary>
    public static string Format(ControlCapability caps)
    {
        // Parse skips "none", so the empty set round-trips back to None.
        if (caps == ControlCapability.None) return "none";
        // Seven is the number of entries in All.
        var names = new List<string>(7);
        // Order comes from All, not from the flag values. Mouse|Keyboard gives "mouse+keyboard",
        // and bits outside All are left out.
        foreach (ControlCapability one in All)
            if (caps.HasFlag(one)) names.Add(Name(one));
        return string.Join("+", names);
    }

    /// <summary>Reads response names back. Unknown names are ignored, never an error (§4.7).</summary>
    public static ControlCapability Parse(IEnumerable<string> names)
    {
        var result = ControlCapability.None;
        // A null sequence is read as empty.
        foreach (string raw in names ?? Array.Empty<string>())
        {
            string name = raw.Trim();
            // A "none" in any other case still adds nothing, because no name below matches it.
            if (name.Length == 0 || name == "none") continue;

            // Matching ignores case, so "MultiMonitor" and "multimonitor" both parse. A repeated
            // name ORs in the same bit again and changes nothing.
            foreach (ControlCapability one in All)
                if (string.Equals(Name(one), name, StringComparison.OrdinalIgnoreCase)) result |= one;
            // An unrecognised name contributes nothing, making the result as narrow as the
            // peer claims (asymmetric matching, §4.7: a host that names a capability neither
            // end implements grants strictly less, never more).
        }
        return result;
    }

    /// <summary>The individually named capabilities in a set, in a stable order.</summary>
    public static IEnumerable<string> Split(ControlCapability caps)
    {
        // Same order as Format, and evaluated lazily on each enumeration.
        foreach (ControlCapability one in All)
            if (caps.HasFlag(one)) yield return Name(one);
    }

    /// <summary>
    /// The fallback arm only serves values outside the seven named ones. Parse compares only
    /// against All, so such a name never reads back.
    /// </summary>
    public static string Name(ControlCapability cap) => cap switch
    {
        ControlCapability.Mouse => "mouse",
        ControlCapability.Keyboard => "keyboard",
        ControlCapability.Text => "text",
        ControlCapability.MultiMonitor => "multiMonitor",
        ControlCapability.Touch => "touch",
        ControlCapability.Pen => "pen",
        ControlCapability.E2E => "e2e",
        _ => cap.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// This order fixes the output of Format and Split. A new capability needs an entry here and in
    /// Name, or Format, Split and Parse all ignore it.
    /// </summary>
    private static readonly ControlCapability[] All =
    {
        ControlCapability.Mouse, ControlCapability.Keyboard, ControlCapability.Text,
        ControlCapability.MultiMonitor, ControlCapability.Touch, ControlCapability.Pen,
        ControlCapability.E2E,
    };
}
