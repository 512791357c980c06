/*
 * Starts a screen share by first configuring the renderer and then launching FFmpeg to write raw
 * NV12 frames to stdout. When audio is chosen, it also hooks process audio into a small
 * drop-oldest queue. Two background pumps forward video and audio frames to the renderer on its
 * dispatcher, both stamped in microseconds from one shared start time. StartAsync returns once the
 * first video frame is delivered, or throws if that fails or takes over ten seconds; pump errors
 * after that raise Failed. DisposeAsync closes the audio queue, kills FFmpeg, awaits both pumps
 * and logs FFmpeg's stderr.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows.Threading;
using System.Windows.Forms;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

/// <summary>
/// Owns one FFmpeg graphics-capture process and one process-targeted audio capture,
/// and forwards their frames to the screen-share renderer.
/// </summary>
internal sealed class AdvancedScreenCapture : IAsyncDisposable
{
    private readonly AdvancedScreenRenderer _renderer;
    /// <summary>
    /// The video pump completes this on the first sent frame, and a pump error faults it before
    /// then. Continuations run asynchronously so StartAsync does not resume inline on a pump
    /// thread.
    /// </summary>
    private readonly TaskCompletionSource _firstFrame = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds at most six audio frames; when the dispatcher falls behind, the oldest are discarded
    /// so the audio callback never blocks.
    /// </summary>
    private readonly Channel<byte[]> _audioFrames = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(6)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true,
        SingleWriter = true
    });
    /// <summary>
    /// One shared origin keeps audio and video timestamps on the same clock.
    /// </summary>
    private readonly long _startedAt = Stopwatch.GetTimestamp();
    private Process? _video;
    private ProcessAudio? _audio;
    private Task? _videoPump;
    private Task? _audioPump;
    /// <summary>
    /// Stderr is drained concurrently so FFmpeg cannot stall on a full pipe; the text is logged at
    /// disposal.
    /// </summary>
    private Task<string>? _videoError;
    private volatile bool _disposing;

    public AdvancedScreenCapture(AdvancedScreenRenderer renderer) => _renderer = renderer;

    internal event Action? Failed;

    internal async Task StartAsync(ScreenShareChoice choice, CancellationToken cancellation)
    {
        await CaptureSources.PrepareAsync(choice.Source, cancellation);
        var (sourceWidth, sourceHeight) = CaptureSources.Size(choice.Source);
        var (width, height) = CaptureOutputSize.For(sourceWidth, sourceHeight, Math.Clamp(choice.Height, 480, 2160));
        // For example, 90 fps becomes 60 and 10 becomes 15.
        var fps = Math.Clamp(choice.Fps, 15, 60);
        await _renderer.RequestAsync("configure", new JsonObject
        {
            ["width"] = width,
            ["height"] = height,
            ["fps"] = fps,
            ["bitrate"] = choice.Kbps,
            ["adaptive"] = choice.Adaptive,
            ["audio"] = choice.Audio,
            ["preference"] = choice.Preference
        }, cancellation, 18);
        // Stops here, before any process exists, if cancellation arrived during configuration.
        cancellation.ThrowIfCancellationRequested();

        var input = CaptureSources.GraphicsCaptureInput(choice.Source, width, height, fps);
        // hwdownload copies captured frames into memory, where they are converted to NV12. -an
        // drops audio, and passthrough keeps frame timing as captured.
        var arguments = new[] { "-hide_banner", "-loglevel", "warning", "-nostdin",
            "-f", "lavfi", "-i", input,
            "-vf", "hwdownload,format=bgra,format=nv12",
            "-an", "-fps_mode", "passthrough", "-c:v", "rawvideo", "-threads", "1", "-f", "rawvideo", "pipe:1" };
        var video = Process.Start(NativeRuntime.ProcessInfo(NativeRuntime.FFmpeg, arguments)) ?? throw CaptureError();
        _video = video;
        _videoError = video.StandardError.ReadToEndAsync();
        var videoStream = video.StandardOutput.BaseStream;
        _videoPump = Task.Run(() => PumpAsync(async () =>
        {
            // An NV12 frame is a full-size luma plane plus half as many chroma bytes; for example,
            // 1920x1080 needs 3,110,400 bytes. This one buffer is reused for every frame.
            var frame = new byte[width * height * 3 / 2];
            while (!cancellation.IsCancellationRequested)
            {
                // Throws EndOfStreamException if FFmpeg exits mid-frame; PumpAsync logs it and
                // reports the failure.
                await videoStream.ReadExactlyAsync(frame, cancellation);
                await SendAsync(frame, false, cancellation);
                _firstFrame.TrySetResult();
            }
        }, cancellation));

        if (choice.Audio)
        {
            // For a monitor, the identity is built from this app's own process id; for a window,
            // the owning process is used.
            var audioIdentity = await ProcessAudio.IdentityAsync(
                choice.Source.IsMonitor ? Environment.ProcessId : choice.Source.ProcessId,
                choice.Source.Name);
            cancellation.ThrowIfCancellationRequested();

            _audio = new ProcessAudio();
            // With DropOldest, TryWrite only returns false after the writer has been completed.
            _audio.Pcm16 += frame => _audioFrames.Writer.TryWrite(frame);
            _audio.Failed += _ => Failed?.Invoke();
            await _audio.StartAsync(audioIdentity, choice.Source.IsMonitor).WaitAsync(cancellation);
            _audioPump = Task.Run(() => PumpAsync(async () =>
            {
                await foreach (var frame in _audioFrames.Reader.ReadAllAsync(cancellation))
                    await SendAsync(frame, true, cancellation);
            }, cancellation));
        }

        // Throws TimeoutException if no frame arrives within ten seconds, or the pump's
        // IOException if the pump failed first.
        await _firstFrame.Task.WaitAsync(TimeSpan.FromSeconds(10), cancellation);
    }

    private Task SendAsync(byte[] frame, bool audio, CancellationToken cancellation)
    {
        // Ticks are 100 ns, so 2.5 s elapsed yields 2,500,000 µs.
        var timestamp = Stopwatch.GetElapsedTime(_startedAt).Ticks / TimeSpan.TicksPerMicrosecond;
        // The write runs on the renderer's dispatcher at Background priority, and Unwrap awaits
        // the inner write rather than just the dispatch.
        return _renderer.View.Dispatcher.InvokeAsync(
            () => _renderer.WriteCaptureFrameAsync(frame, audio, timestamp, cancellation),
            DispatcherPriority.Background, cancellation).Task.Unwrap();
    }

    private async Task PumpAsync(Func<Task> pump, CancellationToken cancellation)
    {
        try { await pump(); }
        catch (Exception) when (cancellation.IsCancellationRequested || _disposing) { }
        catch (Exception error)
        {
            AppLog.Write("advanced-screen-capture", error.Message);
            // Before the first frame, the error fails StartAsync; after it, TrySetException
            // returns false and Failed is raised instead.
            if (!_firstFrame.TrySetException(CaptureError()))
                Failed?.Invoke();
        }
    }

    private static IOException CaptureError()
        => new(Localization.T("高级屏幕共享连接失败，请重试。"));

    public async ValueTask DisposeAsync()
    {
        _disposing = true;
        // Completing the writer ends the audio pump's ReadAllAsync loop.
        _audioFrames.Writer.TryComplete();
        try { if (_audio is not null) await _audio.DisposeAsync(); }
        finally
        {
            if (_video is { } video)
            {
                using (video)
                {
                    try { if (!video.HasExited) video.Kill(entireProcessTree: true); }
                    catch (InvalidOperationException) when (video.HasExited) { }
                    await video.WaitForExitAsync();
                    // Killing FFmpeg closes its stdout, which ends the video pump's read.
                    if (_videoPump is not null) await _videoPump;
                    var error = _videoError is null ? "" : (await _videoError).Trim();
                    if (error.Length > 0) AppLog.Write("advanced-screen-capture", error);
                }
            }
            if (_audioPump is not null) await _audioPump;
        }
    }
}
