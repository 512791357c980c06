namespace Cydario.RemoteControl;

// ---------------------------------------------------------------------------
// Screen geometry — all in PHYSICAL pixels, the desktop coordinate space.
//
// Two spaces:
//   1. GLOBAL  — the virtual desktop, top-left of the primary monitor = (0,0),
//                coordinates can be negative for monitors left/above of it.
//   2. CAPTURED — the single monitor the frame was taken from, expressed in
//                GLOBAL coords. The viewer maps its view onto this rectangle.
//
// Pointer positions travel as 0..1 ratios of the CAPTURED rectangle and are
// re-expanded to GLOBAL pixels on the other side.
// ---------------------------------------------------------------------------

/// <summary>One physical monitor in the virtual-desktop coordinate space.</summary>
public sealed record MonitorGeometry(
    string Id,       // stable per-monitor ID — survives re-enumeration, unlike an index
    int X, int Y,    // top-left in the global virtual desktop (negative allowed)
    int Width, int Height,
    int Dpi,
    double Scale)    // 1.0, 1.25, 1.5, 2.0 ...
{
    public bool IsValid => Width > 0 && Height > 0;
}

/// <summary>
/// The rectangle the agent actually captured. <see cref="IncludesWindowFrame"/>
/// travels with it: it changes where pixel content sits inside the frame.
/// </summary>
public sealed record CapturedRegion(
    string MonitorId,       // the monitor this comes from
    int X, int Y,           // top-left in the global virtual desktop
    int Width, int Height,
    bool IncludesWindowFrame)
{
    public bool IsValid => Width > 0 && Height > 0;
}

/// <summary>
/// Immutable geometry snapshot. The input layer converts with this snapshot
/// rather than with a later idea of the geometry. See <see cref="GeometryGate"/>.
/// </summary>
public sealed record ScreenGeometry(
    long Gen,                          // monotonically increasing geometry generation
    IReadOnlyList<MonitorGeometry> Monitors,
    CapturedRegion Captured,
    bool CursorVisible)
{
    public static ScreenGeometry Empty { get; } = new(
        Gen: 0,
        Monitors: Array.Empty<MonitorGeometry>(),
        Captured: new CapturedRegion("", 0, 0, 0, 0, false),
        CursorVisible: false);

    /// <summary>
    /// The captured monitor as enumerated right now, or null if it is gone.
    /// </summary>
    public MonitorGeometry? CapturedMonitor =>
        Monitors.FirstOrDefault(m => string.Equals(m.Id, Captured.MonitorId, StringComparison.Ordinal));

    /// <summary>
    /// GLOBAL physical pixel -> CAPTURED 0..1. Returns false (and (0,0)) when
    /// the captured rectangle is empty; points outside it are clamped.
    /// </summary>
    public bool TryNormalize(int px, int py, out double x, out double y)
    {
        x = y = 0d;
        // An empty captured rectangle would divide by zero below, so it is refused before any
        // ratio is formed.
        if (!Captured.IsValid) return false;

        // Example: captured at X = -1920, width 1920; px = -960 gives (-960 + 1920) / 1920 = 0.5.
        x = Math.Clamp((double)(px - Captured.X) / Captured.Width, 0d, 1d);
        y = Math.Clamp((double)(py - Captured.Y) / Captured.Height, 0d, 1d);
        return true;
    }

    /// <summary>
    /// CAPTURED 0..1 -> GLOBAL physical pixel. Out-of-range input is clamped
    /// rather than rejected, so a summed delta can never punch a click off
    /// the desktop.
    /// </summary>
    public bool TryDenormalize(double x, double y, out int px, out int py)
    {
        px = py = 0;
        if (!Captured.IsValid) return false;

        var cx = Math.Clamp(x, 0d, 1d);
        var cy = Math.Clamp(y, 0d, 1d);
        // (Width - 1): 1.0 maps onto the LAST pixel, not one past it.
        px = Captured.X + (int)Math.Round(cx * (Captured.Width - 1));
        py = Captured.Y + (int)Math.Round(cy * (Captured.Height - 1));
        return true;
    }

    /// <summary>
    /// Viewer view coordinates -> captured 0..1.
    /// Accounts for letterboxing: the image is fit-to-viewport with aspect
    /// preserved, so the drawn rectangle is smaller than the surface. A click
    /// in the letterbox area returns false rather than reaching the remote
    /// desktop.
    /// </summary>
    public bool TryMapViewport(
        double viewX, double viewY,
        double viewWidth, double viewHeight,
        out double x, out double y)
    {
        x = y = 0d;
        if (!Captured.IsValid || viewWidth <= 0 || viewHeight <= 0) return false;

        // The smaller of the two scale factors keeps the whole image inside the view. Example: a
        // 1000x500 view on 1920x1080 gives fit = min(0.5208, 0.463) = 0.463, so the drawn size is
        // about 889x500.
        var fit = Math.Min(viewWidth / Captured.Width, viewHeight / Captured.Height);
        if (fit <= 0) return false;

        var drawnWidth = Captured.Width * fit;
        var drawnHeight = Captured.Height * fit;
        // Any slack is split evenly, so the image is centered. In the example above, offsetX =
        // (1000 - 889) / 2, about 55.5, and offsetY = 0.
        var offsetX = (viewWidth - drawnWidth) / 2d;
        var offsetY = (viewHeight - drawnHeight) / 2d;

        var localX = viewX - offsetX;
        var localY = viewY - offsetY;

        // Outside the drawn image -> not on the remote desktop at all.
        if (localX < 0 || localY < 0 || localX > drawnWidth || localY > drawnHeight)
            return false;

        // After the bounds check this clamp only absorbs floating-point error at the exact edges.
        x = Math.Clamp(localX / drawnWidth, 0d, 1d);
        y = Math.Clamp(localY / drawnHeight, 0d, 1d);
        return true;
    }
}

/// <summary>
/// Holds the live geometry and rejects stale input. A message stamped with
/// a generation other than the latest one is not accepted.
/// </summary>
public sealed class GeometryGate
{
    private readonly object _gate = new();
    private ScreenGeometry _current = ScreenGeometry.Empty;
    private long _gen;

    public ScreenGeometry Current
    {
        // The lock makes a reader see a snapshot and a generation that were installed together by
        // Update.
        get { lock (_gate) return _current; }
    }

    public long Generation
    {
        get { lock (_gate) return _gen; }
    }

    /// <summary>
    /// Installs a new snapshot and bumps the generation. Returns the new
    /// generation value (also stored on the snapshot).
    /// </summary>
    public long Update(ScreenGeometry geometry)
    {
        lock (_gate)
        {
            // The gate, not the caller, assigns generations, so any Gen already on the passed
            // snapshot is overwritten. Generations start at 1, and Empty keeps 0.
            _gen++;
            _current = geometry with { Gen = _gen };
            return _gen;
        }
    }

    /// <summary>
    /// True when a message stamped with <paramref name="geomGen"/> was built
    /// against the live geometry.
    /// </summary>
    public bool Accepts(long geomGen)
    {
        // Only an exact match is accepted. Input stamped with an older generation, or with a
        // higher one the gate never issued, is dropped.
        lock (_gate) return geomGen == _gen;
    }
}
