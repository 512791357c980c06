using System.Text.Json.Nodes;
using Cydario.RemoteControl.Serialization;

namespace Cydario.RemoteControl;

/// <summary>Immutable value record.  Shared event fields live in the base; concrete events own device fields.</summary>
public abstract record ControlEvent(long Seq)
{
    /// <summary>Reliability interval identity.</summary>
    public long ReliableSeq { get; init; }
    /// <summary>Optional inclusive end of a coalesced run.  Zero means ReliableSeq.</summary>
    public long ReliableLastSeq { get; init; }
    /// <summary>
    /// Example: ReliableSeq 7 with ReliableLastSeq 0 or 5 gives 7; with 12 gives 12.
    /// </summary>
    public long ReliableEnd => ReliableLastSeq > ReliableSeq ? ReliableLastSeq : ReliableSeq;
    public abstract ControlEventKind Kind { get; }
}

/// <summary>
/// GeomGen tags the geometry generation the coordinates belong to.
/// </summary>
public sealed record PointerEvent(long Seq, long GeomGen, double X, double Y) : ControlEvent(Seq), IGeometryBound
{
    public override ControlEventKind Kind => ControlEventKind.Pointer;
}

/// <summary>Mouse press/release.  X/Y are optional; negative values mean no position.</summary>
public sealed record ButtonEvent(long Seq, long GeomGen, ControlMouseButton Button, bool Down, double X = -1, double Y = -1) : ControlEvent(Seq), IGeometryBound
{
    public override ControlEventKind Kind => ControlEventKind.Button;
    /// <summary>
    /// A zero coordinate is a valid position; only negative values mean none.
    /// </summary>
    public bool HasPosition => X >= 0 && Y >= 0;
}

/// <summary>
/// Deltas are integers; Precise is carried alongside them, and position follows the ButtonEvent
/// rule.
/// </summary>
public sealed record WheelEvent(long Seq, long GeomGen, int DeltaX, int DeltaY, bool Precise, double X = -1, double Y = -1) : ControlEvent(Seq), IGeometryBound
{
    public override ControlEventKind Kind => ControlEventKind.Wheel;
    public bool HasPosition => X >= 0 && Y >= 0;
}
