namespace Cydario.RemoteControl.Windows;

/// <summary>
/// The injection worker of one accepted request. No separate worker program exists, so the worker
/// runs in this process: its backend calls SendInput directly, without elevation, so windows of
/// elevated programs do not take its input. In dry-run mode every input is written as one JSON line
/// to the log path instead, and nothing reaches the operating system.
/// </summary>
public sealed class WorkerInjector : IAsyncDisposable, ISendInputBackend
{
    /// <summary>
    /// Once pulses are required, input that arrives more than this long after the last pulse finds
    /// the worker without authority: it is refused and the worker faults.
    /// </summary>
    private const long AuthorityTimeoutMs = 1000;

    private readonly ISendInputBackend _inner;
    private long _lastPulseMs;
    private bool _pulseRequired;
    private int _state;   // 0 running, 1 faulted, 2 disposed

    private WorkerInjector(ISendInputBackend inner) => _inner = inner;

    /// <summary>Input for the session goes here; it forwards to SendInput or the dry-run log.</summary>
    public ISendInputBackend Backend => this;

    /// <summary>True from start until the worker faults or is disposed.</summary>
    public bool Connected => Volatile.Read(ref _state) == 0;

    /// <summary>Raised once, with the reason, when the worker can no longer inject.</summary>
    public event Action<string>? Faulted;

    /// <summary>
    /// Starts the worker and waits up to <paramref name="startTimeoutMs"/> for its backend. The
    /// geometry and health belong to the session; the in-process backend receives input already
    /// mapped to pixels and keeps no counters of its own.
    /// </summary>
    public static async Task<WorkerInjector> StartAsync(GeometryGate geometry, ControlHealth health,
        bool dryRun, string? logPath, int startTimeoutMs, CancellationToken cancellationToken)
    {
        var start = Task.Run<ISendInputBackend>(() => dryRun
            ? new DryRunInputBackend(logPath ?? throw new ArgumentNullException(nameof(logPath)))
            : new SendInputBackend(), cancellationToken);
        try
        {
            return new WorkerInjector(await start.WaitAsync(
                TimeSpan.FromMilliseconds(startTimeoutMs), cancellationToken).ConfigureAwait(false));
        }
        catch
        {
            // A backend that finishes starting after the wait was given up is closed again.
            _ = start.ContinueWith(t => (t.Result as IDisposable)?.Dispose(),
                TaskContinuationOptions.OnlyOnRanToCompletion);
            throw;
        }
    }

    /// <summary>From now on the worker has authority only while <see cref="PulseAuthority"/> keeps coming.</summary>
    public void RequireAuthorityPulse()
    {
        Interlocked.Exchange(ref _lastPulseMs, Environment.TickCount64);
        Volatile.Write(ref _pulseRequired, true);
    }

    public void PulseAuthority() => Interlocked.Exchange(ref _lastPulseMs, Environment.TickCount64);

    public void MouseMove(int px, int py) => Run(() => _inner.MouseMove(px, py));
    public void MouseButton(ControlMouseButton button, bool down) => Run(() => _inner.MouseButton(button, down));
    public void Wheel(int deltaX, int deltaY, bool precise) => Run(() => _inner.Wheel(deltaX, deltaY, precise));
    public void Key(int scanCode, bool extended, bool down) => Run(() => _inner.Key(scanCode, extended, down));
    public void Text(string utf8) => Run(() => _inner.Text(utf8));

    private void Run(Action send)
    {
        if (!Connected) throw new InvalidOperationException("The injection worker has stopped.");
        if (Volatile.Read(ref _pulseRequired) &&
            Environment.TickCount64 - Interlocked.Read(ref _lastPulseMs) > AuthorityTimeoutMs)
        {
            Fault("authority_lost");
            throw new InvalidOperationException("The injection worker lost its authority.");
        }
        try { send(); }
        catch (Exception ex)
        {
            Fault(ex.Message);
            throw;
        }
    }

    private void Fault(string reason)
    {
        if (Interlocked.CompareExchange(ref _state, 1, 0) == 0) Faulted?.Invoke(reason);
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _state, 2) != 2) (_inner as IDisposable)?.Dispose();
        return ValueTask.CompletedTask;
    }
}
