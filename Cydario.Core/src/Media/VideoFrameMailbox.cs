/*
 * Holds only the newest video frame for painting. Submit replaces any frame not painted yet and
 * asks post for one paint at a time, so a slow painter skips stale frames instead of queueing them.
 * Clear drops the waiting frame and starts a new generation; a frame submitted for an older
 * generation, or a paint that was posted before the Clear, is dropped.
 */
namespace Cydario.Core.Media;

public sealed class VideoFrameMailbox(Action<Action> post, Action<VideoFrame> paint)
{
    private readonly object _gate = new();
    private VideoFrame? _frame;
    private bool _posted;
    private long _generation;

    public long Generation
    {
        get { lock (_gate) return _generation; }
    }

    public void Submit(VideoFrame frame) => Submit(frame, Generation);

    public void Submit(VideoFrame frame, long generation)
    {
        lock (_gate)
        {
            if (generation != _generation) return;
            _frame = frame;
            if (_posted) return;
            _posted = true;
        }
        post(() => Paint(generation));
    }

    public void Clear()
    {
        lock (_gate)
        {
            _generation++;
            _frame = null;
            _posted = false;
        }
    }

    private void Paint(long generation)
    {
        VideoFrame? frame;
        lock (_gate)
        {
            if (generation != _generation) return;
            frame = _frame;
            _frame = null;
            _posted = false;
        }
        if (frame is not null) paint(frame);
    }
}
