namespace Cydario.RemoteControl;

/// <summary>
/// Decides what genuine local input on the host means for remote control: the local user always
/// wins. Local input pauses remote input; a quiet period resumes it; a dangerous key, or too many
/// pauses in a short window, asks for control to be revoked. Events are raised outside the lock.
/// </summary>
public sealed class LocalInputArbiter
{
    private readonly object _gate = new();
    private readonly IControlClock _clock;
    private readonly LocalInputArbiterOptions _options;
    private readonly Queue<long> _conflicts = new();
    private bool _paused;
    private long _lastInputMs;

    public LocalInputArbiter(IControlClock clock, LocalInputArbiterOptions options)
    {
        _clock = clock;
        _options = options;
    }

    public event Action? PauseRequested;
    public event Action? ResumeRequested;
    public event Action<LocalInputRevokeReason>? RevokeRequested;

    /// <summary>
    /// Records one genuine local input; 0 stands for the mouse. Returns true when it asked for a
    /// pause or a revoke.
    /// </summary>
    public bool Observe(int virtualKey = 0)
    {
        LocalInputRevokeReason? revoke = null;
        var pause = false;
        lock (_gate)
        {
            var now = _clock.NowMs;
            _lastInputMs = now;
            if (virtualKey != 0 && _options.DangerousVirtualKeys.Contains(virtualKey))
                revoke = LocalInputRevokeReason.DangerousKey;
            else if (!_paused)
            {
                _paused = pause = true;
                _conflicts.Enqueue(now);
                while (_conflicts.Count > 0 && now - _conflicts.Peek() > _options.ConflictWindowMs)
                    _conflicts.Dequeue();
                if (_conflicts.Count >= Math.Max(1, _options.ConflictLimit))
                    revoke = LocalInputRevokeReason.RepeatedConflicts;
            }
            // A revoke ends arbitration for this control, so no resume follows it.
            if (revoke is not null)
            {
                _paused = false;
                _conflicts.Clear();
            }
        }
        if (revoke is { } reason) RevokeRequested?.Invoke(reason);
        else if (pause) PauseRequested?.Invoke();
        return revoke is not null || pause;
    }

    /// <summary>Resumes remote input once local input has been quiet for the quiet period.</summary>
    public void Tick()
    {
        lock (_gate)
        {
            if (!_paused || _clock.NowMs - _lastInputMs < _options.QuietPeriodMs) return;
            _paused = false;
        }
        ResumeRequested?.Invoke();
    }
}
