/*
 * Runs registered tick callbacks on two background threads, one for audio entries and one for
 * video entries, each paced by its own timer. Register and Publish change the shared list under a
 * lock and then publish fresh per-kind arrays, which the workers read without locking. A
 * manual-reset event per kind lets an idle worker block until entries of its kind appear. Dispose
 * sets the stop event and joins both workers, and the last worker to exit disposes the shared
 * events.
 */
namespace Cydario.Core.Media;

public sealed class MediaSendScheduler : IDisposable
{
    private readonly object _gate = new();
    private readonly List<Entry> _entries = [];
    private Entry[] _videoSnapshot = [];
    private Entry[] _audioSnapshot = [];
    private readonly ManualResetEvent _stop = new(false);
    private readonly ManualResetEvent _videoActive = new(false);
    private readonly ManualResetEvent _audioActive = new(false);
    private readonly Thread _worker;
    private readonly Thread _audioWorker;
    /// <summary>
    /// Holds the number of workers still running; the worker that brings it to zero disposes the
    /// wait handles, so neither worker waits on a disposed handle.
    /// </summary>
    private int _running = 2;
    private bool _closed;
    private long _audioWakeups;
    private long _videoWakeups;
    public long AudioWakeups => Interlocked.Read(ref _audioWakeups);
    public long VideoWakeups => Interlocked.Read(ref _videoWakeups);

    private sealed record Entry(Action Tick, bool Audio);
    private sealed class Registration : IDisposable
    {
        private Action? _remove;

        public Registration(Action remove) => _remove = remove;

        /// <summary>
        /// The exchange runs the removal at most once, even if Dispose is called repeatedly or
        /// concurrently.
        /// </summary>
        public void Dispose()
            => Interlocked.Exchange(ref _remove, null)?.Invoke();
    }

    public MediaSendScheduler()
    {
        _worker = new Thread(() => Run(false))
        { IsBackground = true, Name = "Cydario video scheduler" };
        _audioWorker = new Thread(() => Run(true))
        { IsBackground = true, Name = "Cydario audio scheduler" };
        _worker.Start();
        _audioWorker.Start();
    }

    public IDisposable Register(Action tick, bool audio = false)
    {
        var entry = new Entry(tick, audio);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            _entries.Add(entry);
            Publish();
        }
        return new Registration(() =>
        {
            lock (_gate)
            {
                // Once the scheduler is closed, Dispose has already cleared the list, so removal
                // does nothing.
                if (_closed)
                    return;
                _entries.Remove(entry);
                Publish();
            }
        });
    }

    /// <summary>
    /// Runs only under _gate. New arrays are built instead of changing the old ones, so a worker
    /// keeps iterating a stable copy.
    /// </summary>
    private void Publish()
    {
        var audio = _entries.Where(e => e.Audio).ToArray();
        var video = _entries.Where(e => !e.Audio).ToArray();
        Volatile.Write(ref _audioSnapshot, audio);
        Volatile.Write(ref _videoSnapshot, video);
        if (audio.Length == 0)
            _audioActive.Reset();
        else
            _audioActive.Set();
        if (video.Length == 0)
            _videoActive.Reset();
        else
            _videoActive.Set();
    }

    private void Run(bool audio)
    {
        using var _ = new WindowsMediaThread(audio);
        using var timer = new VideoPacingTimer(1);
        var active = audio ? _audioActive : _videoActive;
        var wake = new WaitHandle[] { _stop, active };
        try
        {
            while (true)
            {
                var snapshot = audio ? Volatile.Read(ref _audioSnapshot)
                    : Volatile.Read(ref _videoSnapshot);
                if (snapshot.Length == 0)
                {
                    // Index 0 is _stop, which ends the worker. Any other index means entries
                    // arrived, so the loop reads the snapshot again.
                    if (WaitHandle.WaitAny(wake) != 0)
                        continue;
                    return;
                }
                if (!timer.WaitForTick(_stop))
                    return;
                if (audio)
                    Interlocked.Increment(ref _audioWakeups);
                else
                    Interlocked.Increment(ref _videoWakeups);
                // Reading again after the tick wait applies registrations added or removed during
                // the wait to this pass.
                snapshot = audio ? Volatile.Read(ref _audioSnapshot)
                    : Volatile.Read(ref _videoSnapshot);
                foreach (var entry in snapshot)
                {
                    try
                    {
                        entry.Tick();
                    }
                    catch (Exception ex)
                    {
                        // A failing tick is logged and skipped, so the later entries in this pass
                        // and later ticks still run.
                        AppLog.Write("media-scheduler", ex.Message);
                    }
                }
            }
        }
        finally
        {
            if (Interlocked.Decrement(ref _running) == 0)
            {
                _stop.Dispose();
                _videoActive.Dispose();
                _audioActive.Dispose();
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_closed)
                return;
            _closed = true;
            _entries.Clear();
            Publish();
            _stop.Set();
        }
        // Dispose can run on a worker thread, for example from inside a tick, and joining that
        // thread from itself would never return.
        if (!ReferenceEquals(Thread.CurrentThread, _worker))
            _worker.Join();
        if (!ReferenceEquals(Thread.CurrentThread, _audioWorker))
            _audioWorker.Join();
    }
}
