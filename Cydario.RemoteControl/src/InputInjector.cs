namespace Cydario.RemoteControl;

/// <summary>
/// Host side of input: applies decoded viewer events to the operating system backend. It acts only
/// while armed for a grant, only for the granted capabilities, and only for events built against
/// the live geometry. Every key and button it presses is remembered, so ReleaseAll can let go of
/// them when control pauses or ends.
/// </summary>
public sealed class InputInjector
{
    private readonly object _gate = new();
    private readonly ISendInputBackend _backend;
    private readonly IControlLog _log;
    private readonly ControlHealth _health;
    private readonly HashSet<(int ScanCode, bool Extended)> _keys = [];
    private readonly HashSet<ControlMouseButton> _buttons = [];
    private ControlCapability _caps;
    private bool _armed;

    public InputInjector(ISendInputBackend backend, GeometryGate geometry,
        IControlLog? log = null, ControlHealth? health = null)
    {
        _backend = backend;
        Geometry = geometry;
        _log = log ?? NullControlLog.Instance;
        _health = health ?? new ControlHealth();
    }

    /// <summary>The live geometry; events stamped with another generation are dropped.</summary>
    public GeometryGate Geometry { get; }

    /// <summary>Raised, outside the injector's lock, when the backend throws while applying input.</summary>
    public event Action? BackendFailed;

    /// <summary>
    /// Arms the injector for a grant. Anything still held from before is released first; a
    /// release failure propagates and leaves the injector unarmed.
    /// </summary>
    public void Begin(ControlCapability caps, long workerEpoch)
    {
        lock (_gate)
        {
            _armed = false;
            ReleaseAll();
            _caps = caps;
            _armed = true;
            _log.Write("control-inject", $"armed caps={ControlCapabilities.Format(caps)} workerEpoch={workerEpoch}");
        }
    }

    /// <summary>Disarms the injector and releases everything it holds.</summary>
    public void End()
    {
        lock (_gate)
        {
            _armed = false;
            _caps = ControlCapability.None;
            ReleaseAll();
        }
    }

    /// <summary>
    /// Sends the up for every held key and button. The holds are forgotten even if the backend
    /// fails; the first failure is rethrown after every release was tried.
    /// </summary>
    public void ReleaseAll()
    {
        lock (_gate)
        {
            if (_keys.Count == 0 && _buttons.Count == 0) return;
            var keys = _keys.ToArray();
            var buttons = _buttons.ToArray();
            _keys.Clear();
            _buttons.Clear();
            Exception? failure = null;
            foreach (var (scanCode, extended) in keys)
            {
                try { _backend.Key(scanCode, extended, false); }
                catch (Exception ex) { failure ??= ex; }
            }
            foreach (var button in buttons)
            {
                try { _backend.MouseButton(button, false); }
                catch (Exception ex) { failure ??= ex; }
            }
            _health.OnReleased(keys.Length + buttons.Length);
            if (failure is not null)
                throw new InvalidOperationException("input release failed: " + failure.Message, failure);
        }
    }

    /// <summary>
    /// Applies one event. Events that arrive unarmed, outside the granted capabilities or
    /// against stale geometry are counted as dropped.
    /// </summary>
    public void Apply(ControlEvent e)
    {
        var failed = false;
        lock (_gate)
        {
            if (!_armed || (_caps & Required(e.Kind)) == 0
                || (e is IGeometryBound bound && !Geometry.Accepts(bound.GeomGen)))
            {
                _health.OnDropped();
                return;
            }
            try
            {
                if (Inject(e, Geometry.Current)) _health.OnApplied();
                else _health.OnDropped();
            }
            catch (Exception ex)
            {
                _log.Write("control-inject", ex.Message);
                failed = true;
            }
        }
        if (failed) BackendFailed?.Invoke();
    }

    private bool Inject(ControlEvent e, ScreenGeometry geometry)
    {
        switch (e)
        {
            case PointerEvent p:
                return MoveTo(geometry, p.X, p.Y);
            case ButtonEvent b:
                if (b.HasPosition) MoveTo(geometry, b.X, b.Y);
                _backend.MouseButton(b.Button, b.Down);
                if (b.Down) _buttons.Add(b.Button); else _buttons.Remove(b.Button);
                return true;
            case WheelEvent w:
                if (w.HasPosition) MoveTo(geometry, w.X, w.Y);
                _backend.Wheel(w.DeltaX, w.DeltaY, w.Precise);
                return true;
            case KeyEvent k:
                _backend.Key(k.ScanCode, k.Extended, k.Down);
                if (k.Down) _keys.Add((k.ScanCode, k.Extended)); else _keys.Remove((k.ScanCode, k.Extended));
                return true;
            case TextEvent t:
                _backend.Text(t.Utf8);
                return true;
            case FocusEvent f:
                // Focus moves the pointer to the middle of the named monitor; an unknown monitor is
                // ignored.
                if (geometry.Monitors.FirstOrDefault(m => m.Id == f.MonitorId) is not { IsValid: true } monitor)
                    return false;
                _backend.MouseMove(monitor.X + monitor.Width / 2, monitor.Y + monitor.Height / 2);
                return true;
            default:
                return false;
        }
    }

    private bool MoveTo(ScreenGeometry geometry, double x, double y)
    {
        if (!geometry.TryDenormalize(x, y, out var px, out var py)) return false;
        _backend.MouseMove(px, py);
        return true;
    }

    /// <summary>Pointer, button and wheel need Mouse, key needs Keyboard, text needs Text and focus
    /// needs MultiMonitor.</summary>
    private static ControlCapability Required(ControlEventKind kind) => kind switch
    {
        ControlEventKind.Pointer or ControlEventKind.Button or ControlEventKind.Wheel => ControlCapability.Mouse,
        ControlEventKind.Key => ControlCapability.Keyboard,
        ControlEventKind.Text => ControlCapability.Text,
        ControlEventKind.Focus => ControlCapability.MultiMonitor,
        _ => ControlCapability.None
    };
}
