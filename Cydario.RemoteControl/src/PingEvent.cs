/*
 * Ping carrying its send time, which the codec encodes as "t".
 */
namespace Cydario.RemoteControl;

public sealed record PingEvent(long Seq, long SentAt) : ControlEvent(Seq)
{
    public override ControlEventKind Kind => ControlEventKind.Ping;
}
