/*
 * Runs a voice session's event handlers one at a time, in the order they were queued, on the
 * thread pool. A handler that fails is logged and the next one still runs.
 */
namespace Cydario.Core.Media;

public sealed class VoiceEventQueue
{
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;

    public void Enqueue(Func<Task> action)
    {
        lock (_gate)
            _tail = _tail.ContinueWith(async _ =>
            {
                try { await action(); }
                catch (Exception e) { AppLog.Write("voice-events", e.Message); }
            }, TaskScheduler.Default).Unwrap();
    }
}
