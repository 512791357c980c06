using System;
using System.Diagnostics;
using Cydario.Core;
using System.Threading;
using System.Threading.Tasks;
using Cydario.RemoteControl.Windows;

namespace Cydario.RemoteControl.Integration;

/// <summary>
/// Owns one host and one viewer session at a time and at most one injection worker lease. All
/// worker starts and stops pass through _injectionGate, so the lease, its owning request and its
/// host always change together.
/// </summary>
public sealed class ControlCoordinator : IAsyncDisposable {
  readonly IControlTransport _transport;
  readonly ControlAudit? _audit;
  readonly DeferredSendInputBackend _backend = new();
  readonly InputInjector _injector;
  readonly GeometryGate _geometry = new();
  readonly SemaphoreSlim _injectionGate = new(1, 1);
  HostSession? _host;
  ViewerSession? _viewer;
  InjectionBackendLease _injection;
  bool _injectionActive;
  ControlRequest? _injectionOwner;
  // The host session that owns the active injection lifetime; used to fence
  // late cancellation callbacks from a superseded host.
  HostSession? _injectionHost;
  // Set when safe key recovery cannot prove the worker reached zero holds;
  // suppresses every future worker start.
  bool _inputRecoveryBlocked;
  bool _disposed;
  ControlPumpScheduler? _scheduler;
  int _flushInFlight;

  /// Diagnostic counters: how the session is doing, independent of policy.
  public ControlHealth Health { get; } = new();

  public ControlCoordinator(IControlTransport transport, string localId,
      ControlAudit? audit = null, LocalInputArbiterOptions? localInput = null) {
    _transport = transport;
    _audit = audit;
    LocalId = localId;
    LocalInputOptions = localInput ?? new LocalInputArbiterOptions();
    _injector = new InputInjector(_backend, _geometry, AppLogControlLog.Instance, Health);
    // Reads _injectionHost at failure time rather than capturing a host, so a backend failure
    // closes only the host that currently owns the worker.
    _injector.BackendFailed += () => {
      var h = _injectionHost;
      h?.CloseAsync(ControlRevokeReason.Disconnected, "input_failed");
    };
    InjectionFactory = DefaultInjectionAsync;
    Arbiter = new LocalInputArbiter(SystemControlClock.Instance, LocalInputOptions);
    Arbiter.PauseRequested += () => {
      _host?.Pause("local_input");
      Cydario.Core.AppLog.Write("control-arbitration", "local input: paused and released remote input");
    };
    Arbiter.ResumeRequested += () => {
      if (_host?.Resume() ?? false)
        Cydario.Core.AppLog.Write("control-arbitration", "quiet period over: remote input resumed");
    };
    // Reclaim is fire-and-forget because the arbiter raises this from its tick; awaiting a close
    // and worker stop there would stall the pump.
    Arbiter.RevokeRequested += reason => {
      Cydario.Core.AppLog.Write("control-arbitration", $"revoking control: {reason}");
      LocalInputRevoked?.Invoke(reason);
      _ = ReclaimAsync(ControlRevokeReason.LocalInput);
    };
  }

  public string LocalId { get; }
  /// <summary>Optional worker log path; passed to the elevated worker.</summary>
  public string? WorkerLogPath { get; set; }
  public bool DryRun { get; set; }
  public InjectionFactory InjectionFactory { get; set; }

  public HostSession? Host => _host;
  public ViewerSession? Viewer => _viewer;
  public GeometryGate Geometry => _geometry;
  public bool IsInjectionActive => _injectionActive;
  /// <summary>True after recovery could not prove zero worker holds; input injection is withheld for the process.</summary>
  public bool InputRecoveryBlocked => _inputRecoveryBlocked;
  public Func<bool>? HostInputGuard { get; set; }

  /// <summary>The authoritative local-input decision. Feed it through
  /// <see cref="ObserveLocalInput"/>; the coordinator pauses, resumes or
  /// revokes when it asks to.</summary>
  public LocalInputArbiter Arbiter { get; }
  public LocalInputArbiterOptions LocalInputOptions { get; }
  public event Action<LocalInputRevokeReason>? LocalInputRevoked;

  /// <summary>Records genuine local input while a host session holds a grant; otherwise it is ignored.</summary>
  public bool ObserveLocalInput(int virtualKey = 0)
    => _host is { State: ControlState.Active or ControlState.Paused } && Arbiter.Observe(virtualKey);

  public ControlPumpScheduler? Scheduler => _scheduler;
  public bool IsHostSessionOpen => _host is { State: not ControlState.Idle };
  public bool IsControlling => _viewer is { State: ControlState.Active };

  public event Action<ControlRequest>? Requested;
  public event Action<ControlGrant>? Granted;
  public event Action<ControlRevokeReason>? HostClosed;
  public event Action<ControlRevokeReason>? ViewerClosed;
  /// <summary>The worker could not prove its hold state; a new worker will not be started for the process.</summary>
  public event Action? InputRecoveryFailed;
  public event Action<ScreenGeometry>? HostGeometryChanged;
  public event Action<CursorShape>? CursorShapeReceived;
  public event Action<LocalShortcut>? LocalShortcutPressed;

  /// <summary>Opens the host side once and waits until it has started. Later
  /// calls keep the existing host. Requests are answered only when the user
  /// allows control.</summary>
  public async Task StartHostingAsync(CancellationToken cancellationToken = default) {
    ObjectDisposedException.ThrowIf(_disposed, this);
    if (_host is not null) return;
    var host = ControlSessions.CreateHost(_transport, _injector, LocalId, Health, _audit);
    host.InputGuard = () => HostInputGuard?.Invoke() ?? true;
    host.Requested += request => Requested?.Invoke(request);
    host.Granted += grant => Granted?.Invoke(grant);
    // The ReferenceEquals check keeps a late Closed from a replaced host from stopping a worker
    // that a newer host now owns. Passing the captured owner means a newer request's worker is not
    // stopped either.
    host.Closed += reason => {
      var owner = _injectionOwner;
      if (owner is not null && ReferenceEquals(_injectionHost, host))
        _ = StopInjectionAsync(owner);
      HostClosed?.Invoke(reason);
    };
    _host = host;
    // _host is published before StartAsync completes, so a concurrent second call returns early
    // instead of creating a competing host, even though it does not wait for the start.
    await host.StartAsync(cancellationToken).ConfigureAwait(false);
  }

  /// <summary>Updates the advertised host geometry without restarting the
  /// already-open control session.</summary>
  public async Task<long> PublishGeometryAsync(ScreenGeometry geometry, CancellationToken cancellationToken = default) {
    // With no host yet, the gate is updated locally and its epoch returned; otherwise the host
    // publishes and yields the epoch. The event always reports the gate's current value.
    var epoch = _host is null ? _geometry.Update(geometry)
      : await _host.PublishGeometryAsync(geometry, cancellationToken).ConfigureAwait(false);
    HostGeometryChanged?.Invoke(_geometry.Current);
    return epoch;
  }

  /// <summary>Answers the single pending control request. This is the explicit
  /// operator decision point.</summary>
  public Task<bool> RespondAsync(bool accept, ControlCapability caps, CancellationToken cancellationToken = default)
    => RespondAsync(_host?.Pending, accept, caps, cancellationToken);

  /// <summary>Answers a specific pending request. The request identity fences
  /// a slow local prompt against a newer request, so a stale one is never
  /// accepted.</summary>
  public async Task<bool> RespondAsync(ControlRequest? request, bool accept,
      ControlCapability caps, CancellationToken cancellationToken = default) {
    ObjectDisposedException.ThrowIf(_disposed, this);
    if (_host is not { } host || request is null || !ReferenceEquals(host.Pending, request))
      return false;
    if (!accept)
      return await host.RespondAsync(request, false, ControlCapability.None, cancellationToken).ConfigureAwait(false);
    // Start and verify the elevated executor before acknowledging control.
    // Otherwise an operator could accept remote input without any worker that
    // can make Windows apply it.
    if (!await StartInjectionAsync(host, request, cancellationToken).ConfigureAwait(false))
      return await host.RespondAsync(request, false, ControlCapability.None, cancellationToken).ConfigureAwait(false);
    // The worker is already running here. If the acknowledgement fails, the worker must be
    // stopped, or it would stay attached to a request the viewer never saw granted.
    if (await host.RespondAsync(request, true, caps, cancellationToken).ConfigureAwait(false))
      return true;
    // The acceptance was not acknowledged; release all injected state.
    await StopInjectionAsync(request).ConfigureAwait(false);
    return false;
  }

  /// <summary>Closes the host's control session and stops the injection
  /// worker it owned. No-operation when no host session exists.</summary>
  public async Task ReclaimAsync(ControlRevokeReason reason = ControlRevokeReason.Host, CancellationToken cancellationToken = default) {
    if (_host is not { } host) return;
    // The owner is captured before closing, because the close may fire Closed and clear or replace
    // it.
    var owner = _injectionOwner;
    await host.CloseAsync(reason, null, cancellationToken).ConfigureAwait(false);
    if (owner is not null) await StopInjectionAsync(owner).ConfigureAwait(false);
  }

  /// <summary>Closes and disposes the host session. Worker termination is
  /// explicitly part of the close path.</summary>
  public async Task StopHostingAsync(ControlRevokeReason reason = ControlRevokeReason.ShareStopped,
      CancellationToken cancellationToken = default) {
    var host = _host;
    var owner = _injectionOwner;
    // _host is cleared first so StartInjectionAsync, which rechecks _host, refuses any acceptance
    // racing with this stop.
    _host = null;
    if (host is null) return;
    try { await host.CloseAsync(reason, null, cancellationToken).ConfigureAwait(false); }
    catch (Exception ex) { Cydario.Core.AppLog.Write("control-host-stop", ex.Message); }
    host.Dispose();
    if (owner is not null) await StopInjectionAsync(owner).ConfigureAwait(false);
  }

  /// <summary>Requests control of a share from the viewer side.</summary>
  public async Task<ControlAgreement> RequestAsync(string shareId,
      ControlCapability caps, TimeSpan? consentTimeout = null,
      CancellationToken cancellationToken = default) {
    ObjectDisposedException.ThrowIf(_disposed, this);
    var viewer = _viewer;
    // A closed viewer session is replaced by a fresh one.
    if (viewer is null || viewer.State == ControlState.Idle) {
      viewer?.Dispose();
      viewer = ControlSessions.CreateViewer(_transport, Health, _audit);
      viewer.Closed += reason => ViewerClosed?.Invoke(reason);
      viewer.GeometryChanged += geometry => HostGeometryChanged?.Invoke(geometry);
      viewer.CursorShapeReceived += shape => CursorShapeReceived?.Invoke(shape);
      viewer.LocalShortcutPressed += shortcut => LocalShortcutPressed?.Invoke(shortcut);
      _viewer = viewer;
    }
    return await viewer.RequestAsync(shareId, caps, consentTimeout, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>Closes the viewer's control session. No-operation when no
  /// viewer session exists, for the same reason as <see cref="ReclaimAsync"/>.</summary>
  public async Task StopViewingAsync(ControlRevokeReason reason = ControlRevokeReason.Viewer,
      CancellationToken cancellationToken = default) {
    if (_viewer is not { } viewer) return;
    await viewer.CloseAsync(reason, null, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// Pulses worker authority each tick; a worker that requires pulses can treat their absence as
  /// loss of authority. Only one flush runs at a time, and a tick that finds one in flight skips
  /// flushing rather than queuing.
  /// </summary>
  public void Tick() {
    (_injection.Lifetime as WorkerInjector)?.PulseAuthority();
    // Local input first: a press must be able to pause forwarding in the
    // same tick the remote pump runs.
    Arbiter.Tick();
    _host?.Pump();
    if (_viewer is not { } viewer) return;
    if (!viewer.Pump() && !viewer.FlushDue) return;
    // The flush runs in the background; ticks never block on network input
    // delivery.
    if (Interlocked.CompareExchange(ref _flushInFlight, 1, 0) != 0) return;
    // Captures the viewer so a later replacement of _viewer does not redirect this flush.
    var current = viewer;
    _ = Task.Run(async () => {
      try { await current.FlushAsync().ConfigureAwait(false); }
      catch (Exception ex) { Cydario.Core.AppLog.Write("control-flush", ex.Message); }
      finally { Interlocked.Exchange(ref _flushInFlight, 0); }
    });
  }

  /// <summary>
  /// Awaits the flush inline, unlike Tick, so callers get backpressure and cancellation instead of
  /// skipped flushes.
  /// </summary>
  public async Task TickAsync(CancellationToken cancellationToken = default) {
    (_injection.Lifetime as WorkerInjector)?.PulseAuthority();
    Arbiter.Tick();
    _host?.Pump();
    if (_viewer is { } viewer && (viewer.Pump() || viewer.FlushDue))
      await viewer.FlushAsync(cancellationToken).ConfigureAwait(false);
  }

  /// <summary>Starts a fixed-cadence pump. Without an action it runs
  /// <see cref="Tick"/>.</summary>
  public ControlPumpScheduler StartScheduler(Action? tick = null, int intervalMs = 8)
    => _scheduler ??= new ControlPumpScheduler(tick ?? Tick, intervalMs);

  /// <summary>
  /// Dispose waits up to two seconds for the loop, so calling this from inside the scheduler's own
  /// tick would block on itself for that time.
  /// </summary>
  public Task StopSchedulerAsync() {
    var scheduler = _scheduler;
    _scheduler = null;
    scheduler?.Dispose();
    return Task.CompletedTask;
  }

  /// <summary>Writes the health counters to the application log.</summary>
  public void WriteHealth() => Cydario.Core.AppLog.Write("control-health", Health.Describe());

  async Task<InjectionBackendLease> DefaultInjectionAsync(CancellationToken cancellationToken) {
    // The 3000 passed here is the worker start argument; the value is used as given.
    var worker = await global::Cydario.RemoteControl.Windows.WorkerInjector.StartAsync(_geometry,
      Health, DryRun, WorkerLogPath, 3000, cancellationToken).ConfigureAwait(false);
    return new InjectionBackendLease(worker.Backend, worker);
  }

  async Task<bool> StartInjectionAsync(HostSession host, ControlRequest request, CancellationToken cancellationToken) {
    await _injectionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try {
      // A fast Deny, a teardown race, or a newer request may finish while the
      // background launcher is still running. Never issue UAC, start a
      // competing worker, or overwrite the owner in that case.
      if (_disposed || _inputRecoveryBlocked || !ReferenceEquals(_host, host) || !ReferenceEquals(host.Pending, request))
        return false;
      // A second acceptance of the same request reuses the running worker; any other request is
      // refused instead of replacing it.
      if (_injectionActive) return ReferenceEquals(_injectionOwner, request);
      InjectionBackendLease lease;
      try { lease = await InjectionFactory(cancellationToken).ConfigureAwait(false); }
      catch (Exception ex) {
        // UAC denial or launch failure is an explicit refusal path, not a
        // process-killing condition. Keep input assistance off until the
        // operator grants a worker.
        Cydario.Core.AppLog.Write("control-worker", ex.Message);
        return false;
      }
      // Rechecked after the await, since the host, the pending request or cancellation may have
      // changed while the launcher ran.
      if (_disposed || cancellationToken.IsCancellationRequested ||
          !ReferenceEquals(_host, host) || !ReferenceEquals(host.Pending, request)) {
        // The factory may complete after the host became unusable; release
        // the worker it produced.
        if (lease.Lifetime is not null)
          await lease.Lifetime.DisposeAsync().ConfigureAwait(false);
        return false;
      }
      _injection = lease;
      _injectionOwner = request;
      _injectionHost = host;
      // Enable authority monitoring before the backend is attached.
      if (_injection.Lifetime is WorkerInjector worker) {
        worker.RequireAuthorityPulse();
        worker.Faulted += reason => {
          // A fault from a worker that has since been stopped or replaced is ignored.
          if (!ReferenceEquals(_injectionOwner, request)) return;
          Cydario.Core.AppLog.Write("control-worker", "session terminated: " + reason);
          _ = host.CloseAsync(ControlRevokeReason.Disconnected, "worker_failed");
        };
        if (!worker.Connected) {
          // The worker vanished during this acceptance; never acknowledge a
          // grant over a dead executor.
          await worker.DisposeAsync().ConfigureAwait(false);
          _injection = default;
          _injectionOwner = null;
          _injectionHost = null;
          return false;
        }
      }
      _backend.Attach(_injection.Backend);
      _injectionActive = true;
      return true;
    }
    finally { _injectionGate.Release(); }
  }

  async Task StopInjectionAsync(ControlRequest? expected = null) {
    await _injectionGate.WaitAsync().ConfigureAwait(false);
    try {
      if (!_injectionActive) return;
      if (expected is not null && !ReferenceEquals(_injectionOwner, expected)) return;
      // Cleared first so a failed release or disposal still leaves injection marked inactive.
      _injectionActive = false;
      try { _injector.End(); }
      catch (Exception ex) { Cydario.Core.AppLog.Write("control-release", ex.Message); }
      // Detach after End so release input still reaches the worker; afterwards every backend call
      // throws.
      _backend.Detach();
      if (_injection.Lifetime is not null) {
        // Failed disposal latches _inputRecoveryBlocked for the process, and StartInjectionAsync
        // then refuses every new worker.
        try { await _injection.Lifetime.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) {
          // A failed disposal proves nothing about the worker's holds. Record
          // that uncertainty without letting teardown turn it into a crash.
          _inputRecoveryBlocked = true;
          Cydario.Core.AppLog.Write("control-worker-stop", ex.Message);
          InputRecoveryFailed?.Invoke();
        }
      }
      _injection = default;
      _injectionOwner = null;
      _injectionHost = null;
    }
    finally { _injectionGate.Release(); }
  }

  public async ValueTask DisposeAsync() {
    if (_disposed) return;
    // Marked disposed first so a concurrent acceptance sees it and declines. The final
    // StopInjectionAsync with no owner stops any worker left over.
    _disposed = true;
    await StopSchedulerAsync().ConfigureAwait(false);
    await StopHostingAsync(ControlRevokeReason.Disconnected).ConfigureAwait(false);
    _viewer?.Dispose();
    _viewer = null;
    await StopInjectionAsync().ConfigureAwait(false);
  }
}

/// <summary>A fixed-cadence pump that invokes its tick action once per
/// interval on a background loop.
///
/// The clock is 64-bit Stopwatch ticks, so it cannot wrap. Each iteration
/// waits for the next timer tick, records how late it was against an ideal
/// schedule, and then invokes the tick action. Exceptions from the action are
/// kept in <see cref="LastError"/>.</summary>
public sealed class ControlPumpScheduler : IDisposable {
  readonly Task _loop;
  readonly Action _tick;
  readonly CancellationTokenSource _lifetime = new();
  long _ticks;
  long _lateTicks;
  long _maxLatenessMs;
  long _lastTickTimestamp;
  bool _disposed;

  public ControlPumpScheduler(Action tick, int intervalMs = 8) {
    // The interval is clamped to 1 to 1000 ms; for example 0 becomes 1 and 5000 becomes 1000.
    IntervalMs = Math.Clamp(intervalMs, 1, 1000);
    _tick = tick;

    // A fixed-cadence control pump is not a request-scoped fire-and-forget
    // task and should not borrow a growing threadpool worker
    _loop = Task.Factory.StartNew(RunAsync, _lifetime.Token,
      TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
  }

  public int IntervalMs { get; }
  public long Ticks => Interlocked.Read(ref _ticks);
  public long LateTicks => Interlocked.Read(ref _lateTicks);
  public long MaxLatenessMs => Interlocked.Read(ref _maxLatenessMs);
  public string? LastError { get; private set; }

  async Task RunAsync() {
    var token = _lifetime.Token;
    var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(IntervalMs));
    try {
      // Lateness is measured against an ideal schedule.
      var expected = Stopwatch.GetTimestamp()
        + (long)(Stopwatch.Frequency * (IntervalMs / 1000.0));
      while (!token.IsCancellationRequested) {
        try { if (!await timer.WaitForNextTickAsync(token).ConfigureAwait(false)) break; }
        catch (OperationCanceledException) { break; }
        var now = Stopwatch.GetTimestamp();
        // Integer division truncates, so lateness under 1 ms counts as 0 and is not recorded as
        // late.
        var lateMs = (now - expected) * 1000L / Stopwatch.Frequency;
        expected += (long)(Stopwatch.Frequency * (IntervalMs / 1000.0));
        // After a suspend or a long block, rebase the schedule instead of
        // reporting every later tick as late.
        if (expected < now)
          expected = now + (long)(Stopwatch.Frequency * (IntervalMs / 1000.0));
        Interlocked.Increment(ref _ticks);
        Interlocked.Exchange(ref _lastTickTimestamp, now);
        if (lateMs > 0) {
          Interlocked.Increment(ref _lateTicks);
          // A CAS loop keeps the maximum monotonic when Dispose or readers race; it retries only
          // while lateMs is still larger.
          for (var observed = Interlocked.Read(ref _maxLatenessMs);
              lateMs > observed && Interlocked.CompareExchange(ref _maxLatenessMs, lateMs, observed) != observed;
              observed = Interlocked.Read(ref _maxLatenessMs)) {
          }
        }

        // Only the last error message is kept; the loop keeps running after a throwing tick.
        try { _tick(); }
        catch (Exception ex) { LastError = ex.Message; }
      }
    }
    finally { timer?.Dispose(); }
  }

  /// <summary>Milliseconds since the previous tick, or -1 before the first
  /// one.</summary>
  public long SinceLastTickMs {
    get {
      var last = Interlocked.Read(ref _lastTickTimestamp);
      // A timestamp of 0 means no tick yet; Stopwatch timestamps after a tick are not expected to
      // be 0.
      return last == 0
        ? -1L
        : (Stopwatch.GetTimestamp() - last) * 1000L / Stopwatch.Frequency;
    }
  }

  public string Describe()
    => $"intervalMs={IntervalMs}, ticks={Ticks}, lateTicks={LateTicks}, maxLatenessMs={MaxLatenessMs}, error={LastError ?? "none"}";

  public void Dispose() {
    if (_disposed) return;
    _disposed = true;
    _lifetime.Cancel();

    // Bounded wait: a tick that blocks longer than 2 s is abandoned and the token source is still
    // disposed.
    try { _loop.Wait(TimeSpan.FromSeconds(2)); }
    catch (Exception) { /* cancelled or faulted; the callback owns reporting */ }
    _lifetime.Dispose();
  }
}
