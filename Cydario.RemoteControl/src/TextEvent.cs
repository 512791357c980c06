/*
 * Text input event; its UTF-8 byte count limits batching.
 */
namespace Cydario.RemoteControl;

public sealed record TextEvent(long Seq, string Utf8) : ControlEvent(Seq)
{
    public override ControlEventKind Kind => ControlEventKind.Text;
}
