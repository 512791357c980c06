/*
 * Focus change to a monitor given by id; carries a geometry generation.
 */
namespace Cydario.RemoteControl;

public sealed record FocusEvent(long Seq, long GeomGen, string MonitorId) : ControlEvent(Seq), IGeometryBound
{
    public override ControlEventKind Kind => ControlEventKind.Focus;
}
