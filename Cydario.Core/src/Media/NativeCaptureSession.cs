/*
 * Runs an external FFmpeg process that captures a window, monitor, camera or synthetic pattern,
 * encodes it as H.264 and sends it as RTP to a loopback UDP port that the session owns. StartAsync
 * builds the argument list, starts the receive loop before the process, then waits up to 15
 * seconds for _firstFrame. Packets go through _assembler; its FrameLost handler counts the loss,
 * marks the stream as awaiting a keyframe and notifies _recovery, which can signal the named event
 * handed to FFmpeg. DrainAsync keeps the last stderr lines for error text and reports an
 * unexpected exit through Failed. DisposeAsync cancels _stop first, so an exit it causes is not
 * reported as a failure.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Cydario.Core.Media;

internal sealed partial class NativeCaptureSession : IAsyncDisposable
{
    /// <summary>
    /// A non-null process marks the session as started, and StartAsync refuses a second start.
    /// </summary>
    private Process? _process;
    private UdpClient? _socket;
    private Task? _receive, _errors;
    private string? _compatibilityError;
    /// <summary>
    /// Only DisposeAsync cancels this. That makes disposal run once, aborts the first-frame wait,
    /// and tells DrainAsync that the process exit is expected.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds at most the last 12 stderr lines. It is locked on itself because DrainAsync writes to
    /// it while StartAsync may read it.
    /// </summary>
    private readonly Queue<string> _diagnostics = new();
    /// <summary>
    /// Asynchronous continuations keep code that completes this task from running the rest of
    /// StartAsync inline on its own thread.
    /// </summary>
    private readonly TaskCompletionSource _firstFrame = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Stopwatch _clock = new();
    private string _encoder = "";
    private long _frames, _bytes;
    /// <summary>
    /// Payload type 102 must match the -payload_type argument passed to FFmpeg.
    /// </summary>
    private readonly H264RtpAssembler _assembler = new(102);
    private bool _awaitingKeyframe = true;
    private int _fps;
    private uint? _lastTimestamp;
    private long _incompleteFrames;
    private long _keyframeWaitDrops;
    private EventWaitHandle? _keyframeSignal;
    /// <summary>
    /// Built in the constructor with RequestKeyframe as its callback.
    /// </summary>
    private readonly CaptureKeyframeRecovery _recovery;
    public long RejectedCapturePackets => _assembler.RejectedPackets;
    public long IncompleteFrames => Interlocked.Read(ref _incompleteFrames);
    public long KeyframeWaitDrops => Interlocked.Read(ref _keyframeWaitDrops);
    public bool SupportsKeyframeRequests => _keyframeSignal is not null;
    /// <summary>
    /// Does nothing when keyframe control is unavailable. Swallowing ObjectDisposedException covers
    /// a request that races with DisposeAsync.
    /// </summary>
    public void RequestKeyframe()
    {
        try { _keyframeSignal?.Set(); } catch (ObjectDisposedException) { }
    }
    public long KeyframeRequests => _recovery.Requests;
    public int KeyframeIntervalMs { get; set; } = 1000;
    public event Action<uint, byte[]>? EncodedFrame;
    public event Action<string>? Failed;
    public int RateBufferMilliseconds { get; set; } = 100;
    public NativeCaptureSession()
    {
        _recovery = new CaptureKeyframeRecovery(RequestKeyframe);
        _assembler.FrameLost += () => { Interlocked.Increment(ref _incompleteFrames); _awaitingKeyframe = true; _recovery.OnFrameLost(); };
    }
    /// <summary>
    /// Rates divide by elapsed seconds floored at 1. For example, 3,000,000 bytes reads as 24
    /// Mbit/s at 0.5 s and as 12 Mbit/s at 2 s.
    /// </summary>
    public CaptureStatistics Statistics => new(
        Interlocked.Read(ref _frames), Interlocked.Read(ref _bytes),
        _frames / Math.Max(1, _clock.Elapsed.TotalSeconds),
        _bytes * 8 / Math.Max(1, _clock.Elapsed.TotalSeconds) / 1_000_000,
        _encoder);
    public int OutputWidth { get; private set; }
    public int OutputHeight { get; private set; }
    public async Task StartAsync(CaptureSource source, Settings settings,
        bool testPattern = false, string? camera = null,
        CancellationToken cancellationToken = default, bool bridge = false)
    {
        if (_process is not null)
        {
            throw new InvalidOperationException(Localization.T("共享已经启动。"));
        }
        // Only the three hardware encoders are accepted, and libopenh264 is accepted only for a
        // test pattern.
        _encoder = NvencCompatibility.HardwareEncoder(settings.Encoder);
        string[] hardware = ["h264_nvenc", "h264_qsv", "h264_amf"];
        if (!hardware.Contains(_encoder) && !(
            testPattern && _encoder == "libopenh264"))
        {
            throw new InvalidOperationException(Localization.T(
                "请选择可用的显卡硬件编码器。"));
        }
        var executable = NativeRuntime.CaptureFFmpeg(settings.Encoder);
        // Keyframe control depends on a marker file beside the chosen executable. The event and
        // the -forced-idr option both exist only when that file is present.
        var controlled = File.Exists(Path.Combine(
            Path.GetDirectoryName(executable)!, "cydario-keyframe-control"));
        // A unique event name per session keeps concurrent engines from triggering each other's
        // keyframes; the name reaches FFmpeg through CYDARIO_KEYFRAME_EVENT.
        var keyframeEventName = "Local\\Cydario.Keyframe." + Guid.NewGuid().ToString("N");
        if (controlled) _keyframeSignal = new EventWaitHandle(
            false, EventResetMode.AutoReset, keyframeEventName);
        // The settings are clamped: fps to 15–60, height to 480–2160 and bitrate to 1000–24000
        // kbps.
        _fps = Math.Clamp(settings.ShareFps, 15, 60);
        var maximumHeight = Math.Clamp(settings.ShareHeight, 480, 2160);
        if (testPattern)
        {
            // The width is a 16:9 width rounded down to an even number. For example, 1080 gives
            // 1920, 720 gives 1280, and 480 gives 853 and then 852.
            OutputWidth = maximumHeight * 16 / 9 / 2 * 2;
            OutputHeight = maximumHeight;
        }
        var bitrate = Math.Clamp(settings.ShareBitrateKbps, 1000, 24000);
        // Port 0 lets the system pick a free loopback port, which is read back for the RTP URL.
        _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _socket.Client.ReceiveBufferSize = 2 * 1024 * 1024;
        var port = ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "warning", "-nostdin"
        };
        // Only direct desktop capture with these two encoders gets a named D3D11 device. The
        // bridge, camera and pattern paths skip it.
        if (!bridge && !testPattern && camera is null
            && _encoder is "h264_nvenc" or "h264_amf")
        {
            // 捕获、色彩转换和编码都留在同一 D3D11 设备上；禁止 FFmpeg 回落到 CPU 色彩空间转换。
            args.AddRange(["-init_hw_device",
                "d3d11va=cydario:,vendor_id=" + (_encoder == "h264_nvenc"
                    ? "0x10de" : "0x1002"),
                "-filter_hw_device", "cydario"]);
        }
        if (testPattern)
        {
            args.AddRange([
                "-re", "-readrate_initial_burst", "0.001", "-readrate_catchup", "1",
                "-f", "lavfi", "-i",
                source.Name == "sync-flash"
                    ? $"color=black:size={maximumHeight * 16 / 9 / 2 * 2}x{maximumHeight}:rate={_fps},drawbox=color=white:t=fill:enable='lt(mod(t,1),0.12)'"
                    : $"testsrc2=size={maximumHeight * 16 / 9 / 2 * 2}x{maximumHeight}:rate={_fps}"
            ]);
        }
        else if (camera is not null)
        {
            // A null choice adds no camera format arguments, which leaves the device defaults.
            var input = await CameraDevices.ChooseInputAsync(executable, camera, _fps,
                cancellationToken).ConfigureAwait(false);
            args.AddRange(["-f", "dshow", "-rtbufsize", "16M"]);
            if (input is not null) args.AddRange(input.Arguments(_fps));
            // Cameras are scaled to a height of 720 with an even width, and h264_qsv gets nv12
            // instead of yuv420p.
            args.AddRange(["-i", "video=" + camera, "-vf",
                "scale=-2:720,format=" + (_encoder == "h264_qsv" ? "nv12" : "yuv420p")]);
        }
        else
        {
            var (sourceWidth, sourceHeight) = CaptureSources.Size(source);
            // The desktop output size is derived from the source size, capped at maximumHeight,
            // and exposed through OutputWidth and OutputHeight.
            var (outputWidth, outputHeight) = CaptureOutputSize.For(
                sourceWidth, sourceHeight, maximumHeight);
            OutputWidth = outputWidth;
            OutputHeight = outputHeight;
            args.AddRange([
                // 窗口 GPU 纹理送到显卡编码器。
                "-f", "lavfi", "-i",
                $"gfxcapture=" +
                    $"{(source.IsMonitor ? "hmonitor" : "hwnd")}={source.Handle}:" +
                    $"max_framerate={_fps}:capture_cursor=1:" +
                    $"width={outputWidth}:height={outputHeight}:resize_mode=scale_aspect"
            ]);
        }
        if (bridge && !testPattern && camera is null)
        {
            // On the cross-adapter path, frames are downloaded from the GPU and converted to nv12
            // before they reach the encoder.
            args.AddRange(["-vf", "hwdownload,format=bgra,format=nv12"]);
        }
        // The GOP length is converted to frames. For example, 30 fps at 1000 ms gives 30, and 15
        // fps at 250 ms gives 3; the value is never less than 1.
        var keyframeFrames = Math.Max(1, _fps * Math.Clamp(KeyframeIntervalMs, 250, 2000) / 1000);
        var rateBuffer = _encoder == "h264_nvenc"
            ? Math.Clamp(RateBufferMilliseconds, 50, 500) : 500;
        // The VBV buffer is at least two frames of bitrate. For example, 8000 kbps at 30 fps with
        // 100 ms gives max(266*2, 800) = 800 kbit, and a 500 ms buffer gives 4000.
        var vbvKbits = Math.Max(bitrate / _fps * 2, bitrate * rateBuffer / 1000);
        // Pattern and camera sources run at a constant rate with an explicit -r, while desktop
        // capture uses vfr.
        args.AddRange(["-an", "-fps_mode", testPattern || camera is not null ? "cfr" : "vfr"]);
        if (testPattern || camera is not null) args.AddRange(["-r", _fps.ToString()]);
        args.AddRange([
            "-c:v", _encoder,
            // 关键帧间隔和兼容级别保持一致，使受限解码器定期获得可解码刷新点。
            "-profile:v", _encoder == "libopenh264"
                ? "constrained_baseline" : "baseline", "-bf", "0",
            "-g", keyframeFrames.ToString(),
            "-b:v", $"{bitrate}k", "-maxrate", $"{bitrate}k", "-bufsize", $"{vbvKbits}k"
        ]);
        if (_encoder == "h264_nvenc")
        {
            if (controlled) args.AddRange(["-forced-idr", "1"]);
            // The legacy build gets the older preset name; the other builds get p4 with the ull
            // tune.
            args.AddRange(executable == NativeRuntime.LegacyFFmpeg
                ? ["-preset", "llhq"]
                : ["-preset", "p4", "-tune", "ull"]);
            args.AddRange(["-rc", "vbr", "-rc-lookahead", "0", "-zerolatency", "1"]);
        }
        if (_encoder == "h264_amf")
        {
            args.AddRange(["-usage", "ultralowlatency"]);
        }
        // 固定 RTP payload type 102，减少 SDP 与 SIPSorcery 协商类型不一致的风险。
        args.AddRange(["-payload_type", "102", "-f", "rtp", $"rtp://127.0.0.1:{port}?pkt_size=1200"]);
        _clock.Start();
        // The receive loop is started before FFmpeg so the socket is already being read when the
        // first RTP packet arrives.
        _receive = Task.Run(ReceiveAsync);
        AppLog.Write(
            "capture",
            $"engine={executable}; encoder={_encoder}; " +
            $"path={(bridge ? "cross-adapter" : "direct")}; " +
            $"source={(testPattern ? "pattern" : camera is not null
                ? "camera" : source.IsMonitor ? "monitor" : "window")}; " +
            $"size={OutputWidth}x{OutputHeight}; fps={_fps}");
        var startInfo = NativeRuntime.ProcessInfo(executable, args);
        if (controlled) startInfo.Environment["CYDARIO_KEYFRAME_EVENT"] = keyframeEventName;
        _process = Process.Start(startInfo)
            ?? throw new IOException(Localization.T("无法启动共享引擎。"));
        WindowsMediaProcess.EnableHighQos(_process);
        // A local copy ties DrainAsync to this exact process instance.
        var captureProcess = _process;
        _errors = Task.Run(() => DrainAsync(captureProcess));

        // Either the caller's token or DisposeAsync can abort the wait for the first frame.
        using var starting = CancellationTokenSource.CreateLinkedTokenSource(
            _stop.Token, cancellationToken);
        try
        {
            // A 15-second timeout, cancellation, or the exception that DrainAsync sets when the
            // process exits early all land in the catch block.
            await _firstFrame.Task.WaitAsync(TimeSpan.FromSeconds(15), starting.Token);
            // 尽量把引擎加入系统图形优先级通道。
            WindowsMediaProcess.EnableGpuScheduling(_process);
        }
        catch (Exception exception)
        {
            string error;
            lock (_diagnostics)
            {
                // A recognized compatibility explanation takes precedence over the raw stderr
                // lines.
                error = _compatibilityError ?? string.Join("\n", _diagnostics);
            }
            // The session is torn down first. Caller cancellation then surfaces as
            // OperationCanceledException; any other failure becomes an IOException that carries
            // the diagnostics or a hint.
            await DisposeAsync();
            cancellationToken.ThrowIfCancellationRequested();
            throw new IOException(Localization.T("原生共享没有产生画面。") +
                (error.Length > 0 ? "\n" + error : Localization.T("请确认目标窗口没有最小化。")),
                exception);
        }
    }

    private async Task DrainAsync(Process process)
    {
        // Stdout is read concurrently so a full pipe cannot stall the process while stderr is
        // being drained.
        var standardOutput = process.StandardOutput.ReadToEndAsync();
        string? line;
        while ((line = await process.StandardError.ReadLineAsync()) is not null)
        {
            lock (_diagnostics)
            {
                // The ??= operator keeps the first line that yields an explanation.
                _compatibilityError ??= NvencCompatibility.Explain(line);
                if (_diagnostics.Count >= 12) _diagnostics.Dequeue();
                _diagnostics.Enqueue(line);
            }
            AppLog.Write("capture", line);
        }
        await standardOutput;
        await process.WaitForExitAsync();
        // An exit that disposal did not cause faults the first-frame wait and raises Failed.
        // TrySetException does nothing if the task has already completed.
        if (!_stop.IsCancellationRequested)
        {
            string diagnostic;
            lock (_diagnostics)
            {
                diagnostic = _compatibilityError
                    ?? string.Join("\n", _diagnostics);
            }
            _firstFrame.TrySetException(new IOException(diagnostic));
            Failed?.Invoke(Localization.T("共享已停止：") + diagnostic);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The method is idempotent; a second call returns immediately.
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        _socket?.Dispose();
        // Killing the process closes its stderr, which lets DrainAsync finish. Both background
        // tasks are awaited before the process and event are disposed, because they still use
        // them.
        if (_process is not null && !_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        if (_receive is not null) await _receive;
        if (_errors is not null) await _errors;
        _process?.Dispose();
        _keyframeSignal?.Dispose();
        _keyframeSignal = null;
        _clock.Stop();
    }
}
