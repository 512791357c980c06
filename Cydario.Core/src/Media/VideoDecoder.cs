/*
 * Decodes H.264 (Annex B access units) with FFmpeg's avcodec into BGRA VideoFrames. Frames are
 * queued and decoded in order on one worker task per decoder; a timed frame waits until its
 * arrival plus the playout delay. Decoding starts at a keyframe and, after a loss, an overflow of
 * the queue or a decoding error, waits for the next one and raises KeyframeRequired. The FFmpeg
 * libraries are loaded from the runtime's ffmpeg folder on first use.
 */
using System.Diagnostics;
using System.Net;
using FFmpeg.AutoGen;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Core.Media;

public sealed class VideoDecoder : IAsyncDisposable
{
    static readonly object RuntimeGate = new();
    static bool _runtimeReady;
    readonly int _capacity, _playoutMilliseconds;
    readonly Queue<(byte[] Payload, double Due)> _queue = new();
    readonly SemaphoreSlim _available = new(0);
    readonly CancellationTokenSource _stop = new();
    readonly Task _worker;
    unsafe AVCodecContext* _context;
    unsafe AVPacket* _packet;
    unsafe AVFrame* _frame;
    unsafe SwsContext* _scale;
    volatile bool _awaitingKeyframe = true;
    bool _unavailable, _disposed;
    long _decoded, _failures, _overflows, _keyframeWaits;
    public event Action<VideoFrame>? Frame;
    public event Action? KeyframeRequired;
    /// <summary>
    /// Raised for each timed frame with its RTP timestamp and due time in Stopwatch milliseconds.
    /// </summary>
    public event Action<uint, double>? PlayoutScheduled;
    /// <summary>
    /// Estimates when a frame's first packet arrived, in Stopwatch milliseconds; without it a frame
    /// counts as arriving when it is queued.
    /// </summary>
    public Func<uint, double?>? PacketArrivalMilliseconds { get; set; }
    /// <summary>
    /// Replaces the fixed playout delay when set.
    /// </summary>
    public Func<int>? SynchronizedPlayoutBudget { get; set; }
    public bool NeedsRefresh => _awaitingKeyframe;
    public string Diagnostics
    {
        get
        {
            int queued;
            lock (_queue) queued = _queue.Count;
            return $"decoded={Interlocked.Read(ref _decoded)}, decodeFailures={Interlocked.Read(ref _failures)}, overflows={Interlocked.Read(ref _overflows)}, keyframeWaits={Interlocked.Read(ref _keyframeWaits)}, queued={queued}, playout={_playoutMilliseconds}ms";
        }
    }

    /// <summary>
    /// capacity bounds the frames waiting to be decoded; playoutMilliseconds delays timed frames.
    /// </summary>
    public VideoDecoder(int capacity, int playoutMilliseconds)
    {
        _capacity = Math.Max(1, capacity);
        _playoutMilliseconds = Math.Max(0, playoutMilliseconds);
        _worker = Task.Run(RunAsync);
    }

    static double Now => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Points FFmpeg.AutoGen at the bundled libraries once per process.
    /// </summary>
    public static void EnsureRuntime()
    {
        lock (RuntimeGate)
        {
            if (_runtimeReady) return;
            ffmpeg.RootPath = Path.Combine(NativeRuntime.Root, "ffmpeg");
            _runtimeReady = true;
        }
    }

    /// <summary>
    /// Whether the access unit holds an IDR slice (NAL type 5).
    /// </summary>
    public static bool IsKeyframe(byte[] frame)
    {
        for (int i = 0; i + 3 < frame.Length; i++)
            if (frame[i] == 0 && frame[i + 1] == 0 && frame[i + 2] == 1 && (frame[i + 3] & 0x1f) == 5) return true;
        return false;
    }

    /// <summary>
    /// Decodes a frame as soon as the frames before it are done.
    /// </summary>
    public void Push(IPEndPoint remote, uint timestamp, byte[] frame, VideoFormat format) => Enqueue(frame, Now);

    /// <summary>
    /// Decodes a frame at its arrival time plus the playout delay.
    /// </summary>
    public void EnqueueTimed(uint timestamp, byte[] frame)
    {
        var budget = SynchronizedPlayoutBudget?.Invoke() ?? _playoutMilliseconds;
        var due = (PacketArrivalMilliseconds?.Invoke(timestamp) ?? Now) + budget;
        if (budget > 0) PlayoutScheduled?.Invoke(timestamp, due);
        Enqueue(frame, due);
    }

    public void RequireKeyframe()
    {
        _awaitingKeyframe = true;
        KeyframeRequired?.Invoke();
    }

    /// <summary>
    /// A full queue is emptied, since the frames after a dropped one cannot be decoded anyway.
    /// </summary>
    void Enqueue(byte[] frame, double due)
    {
        bool overflow;
        lock (_queue)
        {
            if (_disposed) return;
            overflow = _queue.Count >= _capacity;
            if (overflow) _queue.Clear();
            _queue.Enqueue((frame, due));
        }
        _available.Release();
        if (!overflow) return;
        Interlocked.Increment(ref _overflows);
        RequireKeyframe();
    }

    async Task RunAsync()
    {
        try
        {
            while (true)
            {
                await _available.WaitAsync(_stop.Token);
                (byte[] Payload, double Due) item;
                lock (_queue)
                    if (!_queue.TryDequeue(out item)) continue;
                var wait = item.Due - Now;
                if (wait >= 1) await Task.Delay(TimeSpan.FromMilliseconds(wait), _stop.Token);
                Decode(item.Payload);
            }
        }
        catch (OperationCanceledException) { }
        finally { Free(); }
    }

    unsafe void Decode(byte[] payload)
    {
        if (_unavailable) return;
        if (_awaitingKeyframe)
        {
            if (!IsKeyframe(payload)) { Interlocked.Increment(ref _keyframeWaits); return; }
            _awaitingKeyframe = false;
        }
        try
        {
            if (_context == null) Open();
        }
        catch (Exception exception)
        {
            // Without a working decoder nothing can be shown; this is logged once.
            _unavailable = true;
            AppLog.Write("video-decoder", exception.Message);
            return;
        }
        try
        {
            int sent;
            fixed (byte* data = payload)
            {
                _packet->data = data;
                _packet->size = payload.Length;
                sent = ffmpeg.avcodec_send_packet(_context, _packet);
                _packet->data = null;
                _packet->size = 0;
            }
            if (sent < 0) throw new InvalidDataException("H.264 decoding failed: " + sent);
            while (ffmpeg.avcodec_receive_frame(_context, _frame) == 0)
            {
                var frame = Convert(payload.Length);
                ffmpeg.av_frame_unref(_frame);
                Interlocked.Increment(ref _decoded);
                Frame?.Invoke(frame);
            }
        }
        catch (Exception exception)
        {
            Interlocked.Increment(ref _failures);
            AppLog.Write("video-decoder", exception.Message);
            RequireKeyframe();
        }
    }

    unsafe void Open()
    {
        EnsureRuntime();
        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
        if (codec == null) throw new NotSupportedException("FFmpeg has no H.264 decoder.");
        _context = ffmpeg.avcodec_alloc_context3(codec);
        _context->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
        if (ffmpeg.avcodec_open2(_context, codec, null) < 0) throw new NotSupportedException("Cannot open the H.264 decoder.");
        _packet = ffmpeg.av_packet_alloc();
        _frame = ffmpeg.av_frame_alloc();
    }

    unsafe VideoFrame Convert(int payloadBytes)
    {
        int width = _frame->width, height = _frame->height;
        _scale = ffmpeg.sws_getCachedContext(_scale, width, height, (AVPixelFormat)_frame->format,
            width, height, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
        if (_scale == null) throw new InvalidOperationException("Cannot convert decoded video.");
        var pixels = new byte[width * height * 4];
        fixed (byte* output = pixels)
        {
            byte_ptrArray4 target = default;
            target[0] = output;
            int_array4 stride = default;
            stride[0] = width * 4;
            ffmpeg.sws_scale(_scale, _frame->data, _frame->linesize, 0, height, target, stride);
        }
        return new VideoFrame(width, height, width * 4, pixels, VideoPixelFormatsEnum.Bgra) { PayloadBytes = payloadBytes };
    }

    unsafe void Free()
    {
        if (_context == null) return;
        var context = _context;
        ffmpeg.avcodec_free_context(&context);
        var packet = _packet;
        ffmpeg.av_packet_free(&packet);
        var frame = _frame;
        ffmpeg.av_frame_free(&frame);
        ffmpeg.sws_freeContext(_scale);
        _context = null;
        _scale = null;
    }

    public async ValueTask DisposeAsync()
    {
        lock (_queue)
        {
            if (_disposed) return;
            _disposed = true;
            _queue.Clear();
        }
        _stop.Cancel();
        await _worker;
        _stop.Dispose();
    }
}
