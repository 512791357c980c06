/*
 * Plays short notification tones on a dedicated background MTA thread that owns a WASAPI
 * shared-mode output. PlayAsync queues requests in a collection bounded at 16. The thread opens
 * the default or a named render endpoint, reuses the output while the endpoint matches and
 * playback continues, and releases it after 15 seconds idle. NotificationMixer sums the queued
 * cues into 48 kHz mono float samples. Each request's task completes once its samples and a short
 * tail have been read. It is canceled when stale, rejected or shut down, and faulted on a device
 * error.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Cydario.Core.Media;

internal sealed class NotificationPlayback : IDisposable
{
    public NotificationPlayback()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Cydario notification output" };
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    public Task PlayAsync(NotificationTone tone, string? device, double volume)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // TryAdd does not wait, so a full queue cancels the request at once. A call that races
            // with Dispose's CompleteAdding throws InvalidOperationException and is canceled the
            // same way.
            if (Volatile.Read(ref _closed) != 0 || !_requests.TryAdd(new(tone, device,
                Math.Clamp(volume, 0, 1), done, Environment.TickCount64))) done.TrySetCanceled();
        }
        catch (InvalidOperationException) { done.TrySetCanceled(); }
        // The caller gets a TimeoutException after 3 seconds, but the request itself stays queued
        // or mixing.
        return done.Task.WaitAsync(TimeSpan.FromSeconds(3));
    }

    public void Dispose()
    {
        // The exchange makes CompleteAdding run once, and later PlayAsync calls see _closed and
        // cancel.
        if (Interlocked.Exchange(ref _closed, 1) == 0) _requests.CompleteAdding();
    }

    private void Run()
    {
        WasapiOut? output = null; MMDevice? device = null; NotificationMixer? mixer = null;
        string? current = null; long last = 0;
        try
        {
            while (!_requests.IsCompleted)
            {
                // The 250 ms wait lets the idle check run without any new requests.
                if (!_requests.TryTake(out var request, 250))
                {
                    if (output is not null && Environment.TickCount64 - last > 15000) Reset(ref output, ref device, ref mixer, ref current);
                    continue;
                }
                // Requests queued more than 600 ms ago are canceled instead of played late.
                if (Environment.TickCount64 - request.Created > 600) { request.Done.TrySetCanceled(); continue; }
                try
                {
                    using var enumerator = new MMDeviceEnumerator();
                    using var requested = string.IsNullOrEmpty(request.Device)
                        ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                        : enumerator.GetDevice(request.Device);
                    string id = requested.ID;
                    // The output is rebuilt when there is none, when the endpoint changed, or when
                    // playback has stopped, for example after a device error.
                    bool restart = output is null || current != id || output.PlaybackState != PlaybackState.Playing;
                    if (restart)
                    {
                        Reset(ref output, ref device, ref mixer, ref current);
                        // The device is reopened by id so the retained MMDevice outlives the
                        // using-scoped one.
                        device = enumerator.GetDevice(id); current = id; mixer = new();
                        output = new WasapiOut(device, AudioClientShareMode.Shared, true, 40);
                        var activeMixer = mixer;
                        // The handler captures this mixer, so a later error faults only the cues
                        // of the output that failed.
                        output.PlaybackStopped += (_, e) =>
                        { if (e.Exception is not null) activeMixer.Cancel(e.Exception); };
                        output.Init(mixer); output.Play();
                    }
                    // After a restart, 60 ms of leading silence is added before the tone.
                    mixer!.Add(_samples[request.Tone], request.Volume, restart ? 60 : 0, request.Done);
                    last = Environment.TickCount64;
                }
                catch (Exception ex)
                {
                    // Faults any cues already mixing with the same exception before failing this
                    // request.
                    Reset(ref output, ref device, ref mixer, ref current, ex);
                    request.Done.TrySetException(ex);
                }
            }
        }
        finally
        {
            // Tears down the output and cancels anything still queued when the loop exits.
            Reset(ref output, ref device, ref mixer, ref current);
            while (_requests.TryTake(out var request)) request.Done.TrySetCanceled();
        }
    }

    private static void Reset(ref WasapiOut? output, ref MMDevice? device, ref NotificationMixer? mixer, ref string? current, Exception? error = null)
    {
        // Stop and Dispose errors are swallowed so that the device release and cue cancellation
        // below still run.
        try { output?.Stop(); output?.Dispose(); } catch { }
        output = null;
        device?.Dispose(); device = null; current = null; mixer?.Cancel(error); mixer = null;
    }

    private sealed record Request(NotificationTone Tone, string? Device, double Volume,
        TaskCompletionSource Done, long Created);

    private readonly BlockingCollection<Request> _requests = new(16);
    /// <summary>
    /// Tone samples are rendered once for every enum value when the object is built.
    /// </summary>
    private readonly IReadOnlyDictionary<NotificationTone, float[]> _samples = Enum.GetValues<NotificationTone>().ToDictionary(t => t, NotificationTones.Render);
    private readonly Thread _thread;
    private int _closed;
}

/// Bounded fixed-format notification mixer for a long-lived shared output.
public sealed class NotificationMixer : IWaveProvider
{
    /// <summary>
    /// Uses 4-byte float mono samples, which is why Read handles count / 4 samples.
    /// </summary>
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);

    public void Add(float[] samples, double gain, int leadingMilliseconds, TaskCompletionSource done)
    {
        // Converts milliseconds to samples, so 60 ms becomes 2880 samples of negative start
        // position.
        lock (_gate) _cues.Add(new(samples, gain, leadingMilliseconds * 48000 / 1000, done));
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        // Read always fills and returns count, silence included, which keeps the shared output
        // running between tones.
        Array.Clear(buffer, offset, count);
        lock (_gate)
        {
            for (int i = 0; i < count / 4; i++)
            {
                float sum = 0;
                foreach (var cue in _cues)
                {
                    // Positions below zero are lead-in silence but still advance.
                    if (cue.Position >= 0 && cue.Position < cue.Samples.Length)
                        sum += cue.Samples[cue.Position] * cue.Gain;
                    cue.Position++;
                }
                // Clamps the sum to ±0.98 so that overlapping cues cannot exceed full scale.
                BitConverter.TryWriteBytes(buffer.AsSpan(offset + i * 4, 4), Math.Clamp(sum, -0.98f, 0.98f));
            }
            // A cue completes only after its samples plus a 120 ms tail (5760 samples) have been
            // read.
            foreach (var finished in _cues.Where(Finished).ToArray()) { _cues.Remove(finished); finished.Done.TrySetResult(); }
        }
        return count;
    }

    public void Cancel(Exception? error = null)
    {
        lock (_gate)
        {
            foreach (var cue in _cues)
                if (error is null) cue.Done.TrySetCanceled(); else cue.Done.TrySetException(error);
            _cues.Clear();
        }
    }

    private sealed class Cue(float[] samples, double gain, int leading, TaskCompletionSource done)
    {
        public readonly float[] Samples = samples;
        public readonly float Gain = (float)gain;
        public int Position = -leading;
        public readonly TaskCompletionSource Done = done;
    }

    private static bool Finished(Cue cue) => cue.Position >= cue.Samples.Length + 48000 * .12;
    private readonly object _gate = new();
    private readonly List<Cue> _cues = new();
}
