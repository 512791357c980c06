namespace Cydario.RemoteControl;

/// <summary>
/// Hides the cursor round-trip by drawing the cursor at a locally predicted position and
/// gently blending toward the host's confirmations, instead of snapping to each sample.
/// The local position is seeded from our own input (it is optimistic — the host's actual
/// cursor may differ), then each host sample pulls it at the catch-up rate (25% by default).
/// </summary>
public sealed class CursorBlend
{
    private readonly double _catchUp;
    private readonly double _snapDistance;

    public CursorBlend(double catchUp = 0.25, double snapDistance = 0.02)
    {
        // The lower bound keeps every blend making progress; 1 makes each blended sample land
        // exactly.
        _catchUp = Math.Clamp(catchUp, 0.05, 1);
        _snapDistance = Math.Max(0, snapDistance);
    }

    /// <summary>Current drawn position on the host surface, normalized 0..1.</summary>
    public double X { get; private set; }
    public double Y { get; private set; }
    public long Snaps { get; private set; }
    public long Blends { get; private set; }

    /// <summary>Seed the cursor from our own input mapped onto the surface (optimistic).</summary>
    public void SetPredicted(double x, double y)
    {
        X = Math.Clamp(x, 0, 1);
        Y = Math.Clamp(y, 0, 1);
    }

    /// <summary>Blend toward the host's confirmed cursor position. A large jump (display
    /// change, OS warp) snaps instead of dragging visibly across the screen.</summary>
    public void OnHostPosition(double x, double y)
    {
        var hx = Math.Clamp(x, 0, 1);
        var hy = Math.Clamp(y, 0, 1);
        var dist = Math.Sqrt((hx - X) * (hx - X) + (hy - Y) * (hy - Y));
        // Beyond the snap distance the position jumps; with the default 0.02, a sample 0.05 away
        // snaps while one 0.01 away is blended.
        if (dist > _snapDistance)
        {
            X = hx; Y = hy;
            Snaps++;
        }
        else
        {
            // Moves a fraction of the remaining gap: at 0.25, X at 0.40 toward 0.44 becomes 0.41.
            X += (hx - X) * _catchUp;
            Y += (hy - Y) * _catchUp;
            Blends++;
        }
    }

    /// <summary>
    /// Snaps and Blends are left unchanged.
    /// </summary>
    public void Reset() => X = Y = 0;
}

/// <summary>
/// A client's request for interactive control. It carries the viewer's handshake, its
/// share-scoped grant and a request id.
/// </summary>
public sealed record ControlRequest(string RequestId, string GrantId, string ShareId, string GranteeId,
    ControlHandshake Handshake, long RequestedAtMs);
