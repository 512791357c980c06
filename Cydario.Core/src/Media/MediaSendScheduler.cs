/*
 * Runs one audio and one video background thread, and each calls every registered tick of its kind
 * once per pacer tick. Registering and disposing a registration change a list under _gate and
 * publish fresh per-kind arrays, which the threads read without locking. The active events let an
 * idle thread block until its kind has entries. Dispose stops registration, signals _stop and
 * joins both threads; the last thread out disposes the events.
 */
namespace Cydario.Core.Media;

public sealed class MediaSendScheduler : IDisposable
{
    private sealed record Entry(Action Tick, bool Audio);

    private long _audioWakeups;
    private long _videoWakeups;
    public long AudioWakeups => Interlocked.Read(ref _audioWakeups);
    public long VideoWakeups => Interlocked.Read(ref _videoWakeups);

    private readonly object _gate = new();
    private readonly List<Entry> _entries = new();
    private Entry[] _videoSnapshot = Array.Empty<Entry>();
    private Entry[] _audioSnapshot = Array.Empty<Entry>();
    private readonly ManualResetEvent _stop = new(false);
    private readonly ManualResetEvent _videoActive = new(false);
    private readonly ManualResetEvent _audioActive = new(false);
    private readonly Thread _worker;
    private readonly Thread _audioWorker;
    /// <summary>
    /// Counts live worker threads so that only the last one to exit disposes the events.
    /// </summary>
    private int _running = 2;
    private bool _closed;

    public MediaSendScheduler()
    {
        _worker = new Thread(() => Run(false)) { IsBackground = true, Name = "Cydario video scheduler" };
        _audioWorker = new Thread(() => Run(true)) { IsBackground = true, Name = "Cydario audio scheduler" };
        _worker.Start();
        _audioWorker.Start();
    }

    public IDisposable Register(Action tick, bool audio = false)
    {
        Entry entry = new(tick, audio);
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
                // After close, exiting workers may already have disposed the events, so a late
                // removal must not reach Publish.
                if (_closed)
                {
                    return;
                }

                _entries.Remove(entry);
                Publish();
            }
        });
    }
    /// <summary>
    /// Must run under _gate. Arrays are replaced whole, so a thread still iterating an older one is
    /// unaffected.
    /// </summary>
    private void Publish()
    {
        Entry[] audio = _entries.Where(e => e.Audio).ToArray();
        Entry[] video = _entries.Where(e => !e.Audio).ToArray();
        Volatile.Write(ref _audioSnapshot, audio);
        Volatile.Write(ref _videoSnapshot, video);
        if (audio.Length == 0) _audioActive.Reset();
        else _audioActive.Set();
        if (video.Length == 0) _videoActive.Reset();
        else _videoActive.Set();
    }

    private void Run(bool audio)
    {
        using WindowsMediaThread realtime = new(audio);
        using VideoPacingTimer pacer = new(1);
        // WaitAny returns the lowest signaled index, so _stop at index 0 wins over the active
        // event.
        WaitHandle[] wake = [_stop, audio ? _audioActive : _videoActive];
        try
        {
            while (true)
            {
                Entry[] entries = audio ? Volatile.Read(ref _audioSnapshot) : Volatile.Read(ref _videoSnapshot);
                if (entries.Length == 0)
                {
                    if (WaitHandle.WaitAny(wake) != 0)
                    {
                        continue;
                    }
                    break;
                }
                if (!pacer.WaitForTick(_stop))
                {
                    break;
                }
                if (audio) Interlocked.Increment(ref _audioWakeups);
                else Interlocked.Increment(ref _videoWakeups);
                // Re-reading after the wait picks up registration changes made meanwhile. The
                // array may now be empty.
                foreach (Entry entry in audio ? Volatile.Read(ref _audioSnapshot) : Volatile.Read(ref _videoSnapshot))
                {
                    try
                    {
                        entry.Tick();
                    }
                    catch (Exception exception)
                    {
                        // A failing tick is logged by message only, and the remaining entries and
                        // the thread keep running.
                        AppLog.Write("media-scheduler", exception.Message);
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
            {
                return;
            }
            _closed = true;
            _entries.Clear();
            Publish();
            _stop.Set();
        }
        // Joining happens outside the lock so a tick blocked on _gate can finish. Skipping the
        // current thread lets a tick call Dispose without waiting on itself.
        if (!ReferenceEquals(Thread.CurrentThread, _worker))
        {
            _worker.Join();
        }
        if (!ReferenceEquals(Thread.CurrentThread, _audioWorker))
        {
            _audioWorker.Join();
        }
    }

    private sealed class Registration(Action remove) : IDisposable
    {
        private Action? _remove = remove;
        /// <summary>
        /// Exchange makes the removal run at most once, even under repeated or concurrent disposal.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _remove, null)?.Invoke();
    }
}
