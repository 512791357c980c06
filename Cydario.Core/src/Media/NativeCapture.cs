/*
 * The public face of the internal NativeCaptureSession. StartAsync turns the chosen encoder into
 * capture plans (CaptureSelection: "auto" tries NVENC, Quick Sync and AMF, screen capture also the
 * cross-adapter path) and keeps the first plan whose engine produces a picture; the error of the
 * last plan is thrown when none does. Frames and failures are passed on only from the session in
 * use, and failures only once it has started.
 */
namespace Cydario.Core.Media;

public sealed class NativeCapture : IAsyncDisposable
{
    private NativeCaptureSession? _session;
    private bool _started, _disposed;
    public event Action<uint, byte[]>? EncodedFrame;
    public event Action<string>? Failed;
    public int OutputWidth => _session?.OutputWidth ?? 0;
    public int OutputHeight => _session?.OutputHeight ?? 0;
    public CaptureStatistics? Statistics => _session?.Statistics;
    public long IncompleteFrames => _session?.IncompleteFrames ?? 0;
    public long KeyframeWaitDrops => _session?.KeyframeWaitDrops ?? 0;
    public void RequestKeyframe() => _session?.RequestKeyframe();

    /// <summary>
    /// camera names a capture device; testPattern encodes a synthetic picture instead of source.
    /// </summary>
    public async Task StartAsync(CaptureSource source, Settings settings, bool testPattern = false,
        string? camera = null, CancellationToken cancellationToken = default)
    {
        Exception? failure = null;
        foreach (var plan in CaptureSelection.Plans(settings.Encoder, !testPattern && camera is null))
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var session = new NativeCaptureSession();
            session.EncodedFrame += (duration, frame) => { if (ReferenceEquals(_session, session)) EncodedFrame?.Invoke(duration, frame); };
            session.Failed += message => { if (ReferenceEquals(_session, session) && _started) Failed?.Invoke(message); };
            _session = session;
            try
            {
                await session.StartAsync(source, new Settings
                {
                    Encoder = plan.Encoder,
                    ShareHeight = settings.ShareHeight,
                    ShareFps = settings.ShareFps,
                    ShareBitrateKbps = settings.ShareBitrateKbps
                }, testPattern, camera, cancellationToken, plan.Bridge);
                _started = true;
                return;
            }
            catch (Exception exception) when (exception is not OperationCanceledException && !_disposed)
            {
                AppLog.Write("capture", $"plan {plan.Encoder}{(plan.Bridge ? " (cross-adapter)" : "")} failed: {exception.Message}");
                failure = exception;
            }
        }
        throw failure!;
    }

    /// <summary>
    /// "auto" or no choice probes the encoders in CaptureSelection's order and reports the first
    /// that works, or the last failure.
    /// </summary>
    public static async Task<EncoderProbe> ProbeScreenAsync(string? encoder, CancellationToken cancellationToken = default)
    {
        EncoderProbe? result = null;
        foreach (var plan in CaptureSelection.Plans(encoder ?? "auto", false))
        {
            result = await NativeRuntime.ProbeAsync(plan.Encoder, cancellationToken);
            if (result.Available) break;
        }
        return result!;
    }

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        if (_session is { } session) await session.DisposeAsync();
    }
}
