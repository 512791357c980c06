/*
 * Records call audio, and optionally one shared screen, by feeding FFmpeg mixed 32-bit float
 * stereo PCM on stdin and raw BGR24 frames through a named pipe. FFmpeg writes a fragmented MP4 or
 * M4A to a temporary name, which is renamed to Path only on success. Callers on any thread push
 * audio into a shared ring under _audioGate and frames into a small queue under _videoGate.
 * RunAsync runs one audio loop and one video loop, both paced to the shared Stopwatch with a 120
 * ms lag. StopAsync fixes the stop time, both loops write up to it and close their inputs, and any
 * writer failure cancels the other through _abort.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Cydario.Core.Media;

public sealed class LocalMediaRecording
{
    /// <summary>确认目录是完整路径并创建它，再写一个临时文件验证可写，再把目录保存到设置前校验。</summary>
    public static void ValidateDirectory(string directory)
    {
        if (!System.IO.Path.IsPathFullyQualified(directory))
            throw new IOException(Localization.T("请选择完整的录制保存路径。"));

        Directory.CreateDirectory(directory);
        // The random name avoids collisions and CreateNew never overwrites. DeleteOnClose removes
        // the probe when the stream is disposed at the end of the method.
        var probe = System.IO.Path.Combine(directory, ".cydario-write-" + Guid.NewGuid().ToString("N"));
        using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
            FileOptions.DeleteOnClose);
        stream.WriteByte(0);
    }

    private const int SampleRate = 48000;
    private const int Fps = 30;
    private const int DelayMs = 120;
    private readonly object _audioGate = new();
    private readonly object _videoGate = new();
    /// <summary>
    /// Interleaved stereo ring of 192000 floats, which is 96000 frames or 2 seconds at 48 kHz,
    /// indexed by absolute sample position modulo 96000.
    /// </summary>
    private readonly float[] _mix = new float[SampleRate * 4];
    /// <summary>
    /// Per source, the absolute sample just after its last written chunk; AddApplication always
    /// uses source 2.
    /// </summary>
    private readonly long[] _sourceEnds = new long[3];
    private readonly Queue<(double Time, VideoFrame Frame)> _frames = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly CancellationTokenSource _abort = new();
    private readonly Process _process;
    private readonly NamedPipeServerStream? _videoPipe;
    private readonly string _temporaryPath;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Absolute position of the next sample the audio writer consumes; ring slots before it have
    /// already been read and zeroed.
    /// </summary>
    private long _readSample;
    /// <summary>
    /// Last frame sent to the encoder, repeated whenever no newer frame is due; it starts as
    /// firstFrame.
    /// </summary>
    private VideoFrame? _video;
    private volatile bool _stopping;
    private double _stopAt;

    public string Path { get; }
    /// <summary>被录制的那一路屏幕共享的建立者；null 表示纯语音录制。</summary>
    public int? ScreenUserId { get; }
    public TimeSpan Duration => _clock.Elapsed;
    /// <summary>编码 / 写入线程的结束信号，外部用它感知被动失败。</summary>
    public Task<RecordingResult> Completion { get; }

    /// <summary><paramref name="firstFrame"/> 必须是该路屏幕共享已经出过的一帧；分辨率在这里就锁定，之后
    /// 写入的每一帧都按这个分辨率送进编码器。输出上限为 1080p，超大画面按比例缩小；
    /// 分辨率低就沿用（不上采样，免浪费编码与磁盘）。</summary>
    public LocalMediaRecording(string directory, int? screenUserId = null, VideoFrame? firstFrame = null)
    {
        ValidateDirectory(directory);
        if (screenUserId != null && firstFrame == null)
            throw new ArgumentException("A screen recording needs a frame");
        ScreenUserId = screenUserId;
        _video = firstFrame;
        var baseName = $"Cydario-{(screenUserId != null ? "screen" : "voice")}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}";
        Path = System.IO.Path.Combine(directory, baseName + (screenUserId != null ? ".mp4" : ".m4a"));
        _temporaryPath = System.IO.Path.Combine(directory, baseName + (screenUserId != null ? ".recording.mp4" : ".recording.m4a"));
        using (new FileStream(_temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }

        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-y",
            "-filter_threads", "1", "-thread_queue_size", "64",
            "-probesize", "32", "-analyzeduration", "0",
            "-f", "f32le", "-ar", "48000", "-ac", "2", "-i", "pipe:0" };
        try
        {
            if (firstFrame != null)
            {
                // Fits the output inside 1920x1080 without upscaling, then rounds each side down
                // to an even number for yuv420p: 3840x2160 gives scale 0.5 and 1920x1080, while
                // 1365x767 stays at scale 1 and becomes 1364x766.
                var scale = Math.Min(1d, Math.Min(1920d / firstFrame.Width, 1080d / firstFrame.Height));
                _width = Math.Max(2, (int)(firstFrame.Width * scale) / 2 * 2);
                _height = Math.Max(2, (int)(firstFrame.Height * scale) / 2 * 2);
                var pipeName = "CydarioRecording-" + Guid.NewGuid().ToString("N");
                // A single outbound pipe instance restricted to the current user; FFmpeg connects
                // to it as input 1.
                _videoPipe = new(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 0, 65536);
                args.AddRange(["-thread_queue_size", "8", "-probesize", "32", "-analyzeduration", "0", "-f", "rawvideo",
                    "-pixel_format", "bgr24", "-video_size", $"{_width}x{_height}", "-framerate", "30", "-i", @"\\.\pipe\" + pipeName,
                    "-map", "1:v:0", "-c:v", "libx264", "-preset", "veryfast", "-crf", "23",
                    "-threads", "2", "-pix_fmt", "yuv420p", "-g", "30"]);
            }
            // Fragmented output with an empty moov, cut into fragments of about one second, keeps
            // a partly written file playable if the encoder is killed.
            args.AddRange([
                "-map", "0:a:0", "-c:a", "aac", "-b:a", "192k",
                "-movflags", "+frag_keyframe+empty_moov+default_base_moof", "-frag_duration", "1000000", _temporaryPath]);
            _process = Process.Start(NativeRuntime.ProcessInfo(NativeRuntime.FFmpeg, args))
                ?? throw new IOException("Cannot start recording encoder");
            try { _process.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            // Time zero is the encoder start, so sample and frame positions derived from the clock
            // line up with the encoder's input timeline.
            _clock.Restart();
            Completion = Task.Run(RunAsync);
        }
        catch
        {
            _videoPipe?.Dispose();
            // Removes the empty placeholder when FFmpeg or the pipe could not be set up.
            File.Delete(_temporaryPath);
            throw;
        }
    }

    public void AddAudio(int source, ReadOnlySpan<float> samples, int channels)
    {
        if (_stopping || Completion.IsCompleted || source is < 0 or > 2 || channels is < 1 or > 2) return;
        var count = samples.Length / channels;
        // Chunks over 24000 frames (half a second) are ignored.
        if (count > 24000) return;
        lock (_audioGate)
        {
            var now = (long)(_clock.Elapsed.TotalSeconds * SampleRate);
            var start = _sourceEnds[source];
            // Resyncs when the source's continuation point is more than 4800 samples (100 ms) off
            // the clock. For example, with now 48000, count 960 and a previous end of 40000, the
            // gap is 7040, so start becomes 47040.
            if (Math.Abs(start - (now - count)) > SampleRate / 10) start = Math.Max(0, now - count);
            // Never writes behind the reader, because those slots have already been sent to the
            // encoder.
            start = Math.Max(start, _readSample);
            // Drops the whole chunk if its end would reach a full ring length ahead of the reader,
            // where it would overwrite unread audio.
            if (start + count - _readSample >= _mix.Length / 2) return;
            for (var i = 0; i < count; i++)
            {
                var at = (int)((start + i) % (_mix.Length / 2)) * 2;
                var left = samples[i * channels];
                // For mono input this reads the same sample as left; for stereo it reads the
                // second channel.
                var right = samples[i * channels + channels - 1];
                // Sources are summed, and non-finite samples contribute nothing; clamping happens
                // only when the writer reads the slot.
                _mix[at] += float.IsFinite(left) ? left : 0;
                _mix[at + 1] += float.IsFinite(right) ? right : 0;
            }
            _sourceEnds[source] = start + count;
        }
    }

    /// <summary>应用音频由本进程自己的音频管线提供，以 16 位立体声 PCM 送进来。这一路可能比按时钟
    /// 读走的混音提前或落后几个采样块，AddAudio 会重新校准写入位置；混音满了就丢帧而非写脏。
    /// 超大的块直接丢弃，免去过大的栈上缓冲。</summary>
    public void AddApplication(byte[] pcm)
    {
        if (_stopping || Completion.IsCompleted) return;
        var source = MemoryMarshal.Cast<byte, short>(pcm.AsSpan());
        // The cap is 480 * 2 * 12 = 11520 shorts, which is 5760 stereo frames or 120 ms; larger
        // packets are rejected on the next line.
        Span<float> chunk = stackalloc float[Math.Min(source.Length, SampleRate / 100 * 2 * 12)];
        if (source.Length > chunk.Length) return;
        // Maps 16-bit PCM onto the range -1 to just below 1.
        for (var i = 0; i < chunk.Length; i++) chunk[i] = source[i] / 32768f;
        AddAudio(2, chunk, 2);
    }

    /// <summary>视频用环形缓冲和异步管道：FFmpeg 视频输入只服务屏幕，转换和写入不能拖慢音频输出</summary>
    public void AddVideo(VideoFrame frame)
    {
        if (_stopping || Completion.IsCompleted) return;
        lock (_videoGate)
        {
            while (_frames.Count >= 8) _frames.Dequeue();
            _frames.Enqueue((_clock.Elapsed.TotalSeconds, frame));
        }
    }

    /// <summary>安排收尾：记下停止时刻并置停标志。音频和视频写入会按时钟一直写到停止时刻为止，
    /// 之后关闭输入让编码器封口；返回的任务在文件完成后结束。</summary>
    public Task<RecordingResult> StopAsync()
    {
        // Taking the audio lock sets the stop time only once; repeated calls return the same
        // Completion task.
        lock (_audioGate)
            if (!_stopping)
            {
                _stopAt = _clock.Elapsed.TotalSeconds;
                _stopping = true;
            }
        return Completion;
    }

    private async Task PaceAsync(double seconds)
    {
        // Waits until the block's timestamp plus 120 ms. Block time 1.0 s at clock 1.05 s waits 70
        // ms; a writer more than 2 s late throws instead of catching up.
        var delay = seconds + DelayMs / 1000d - _clock.Elapsed.TotalSeconds;
        if (delay > 0) await Task.Delay(TimeSpan.FromSeconds(delay), _abort.Token);
        else if (delay < -2) throw new IOException(Localization.T("录制写入跟不上，已停止并保留文件。"));
    }

    private async Task WriteAudioAsync()
    {
        // 960 frames is 20 ms at 48 kHz, matching the 0.02 s step in the loop.
        var output = new float[960 * 2];
        var outputBytes = new byte[output.Length * sizeof(float)];
        try
        {
            // Before stopping the loop runs indefinitely; afterwards it ends once the block time
            // reaches _stopAt.
            for (long block = 0; !_stopping || block * 0.02 < _stopAt; block++)
            {
                await PaceAsync(block * 0.02);
                lock (_audioGate)
                {
                    for (var i = 0; i < 960; i++)
                    {
                        // Zeroing each slot after reading lets later writers mix into clean slots;
                        // periods with no input come out as silence.
                        var at = (int)(_readSample++ % (_mix.Length / 2)) * 2;
                        output[i * 2] = Math.Clamp(_mix[at], -1, 1);
                        output[i * 2 + 1] = Math.Clamp(_mix[at + 1], -1, 1);
                        _mix[at] = _mix[at + 1] = 0;
                    }
                }
                Buffer.BlockCopy(output, 0, outputBytes, 0, outputBytes.Length);
                // A write blocked for more than 5 seconds throws TimeoutException, which fails the
                // recording.
                await _process.StandardInput.BaseStream.WriteAsync(outputBytes, _abort.Token).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            }
        }
        finally { _process.StandardInput.Close(); }
    }

    private async Task WriteVideoAsync()
    {
        if (_videoPipe == null) return;
        try
        {
            // Waits up to 10 seconds for FFmpeg to open the pipe before any frame is written.
            await _videoPipe.WaitForConnectionAsync(_abort.Token).WaitAsync(TimeSpan.FromSeconds(10));
            using var converter = new RecordingVideoConverter(_width, _height);
            for (long frame = 0; !_stopping || frame / (double)Fps < _stopAt; frame++)
            {
                var time = frame / (double)Fps;
                await PaceAsync(time);
                VideoFrame current;
                lock (_videoGate)
                {
                    while (_frames.TryPeek(out var next) && next.Time <= time) _video = _frames.Dequeue().Frame;
                    current = _video!;
                }
                var bytes = converter.Convert(current);
                await _videoPipe.WriteAsync(bytes, _abort.Token).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            }
        }
        finally { await _videoPipe.DisposeAsync(); }
    }

    private async Task<RecordingResult> RunAsync()
    {
        string? failure = null;
        // 持续排空 ffmpeg 的 stderr / stdout，免得输出缓冲写满后编码器卡住、下面的等待永不返回。
        var stderr = ReadToEndAsync(_process.StandardError);
        var stdout = ReadToEndAsync(_process.StandardOutput);
        object? encoderFailure = null;
        try
        {
            try
            {
                // Each writer is wrapped so its failure cancels _abort and stops the other
                // writer's delays and writes.
                await Task.WhenAll(CancelOnFailureAsync(WriteAudioAsync), CancelOnFailureAsync(WriteVideoAsync));
                await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
                if (_process.ExitCode != 0)
                    throw new IOException(Localization.T("录制编码失败，请检查磁盘空间和保存路径。"));
                // Renames only after a clean exit, so a failed recording keeps its temporary name.
                File.Move(_temporaryPath, Path);
            }
            catch (Exception ex)
            {
                failure = ex is OperationCanceledException ? Localization.T("录制已中断，已保留可恢复文件。") : ex.Message;
                AppLog.Write("recording", ex.ToString());
            }
        }
        catch (Exception ex) { encoderFailure = ex; }
        // Runs after both success and failure; it stops producers, cancels pending waits and kills
        // the encoder process tree if it is still running.
        _stopping = true;
        _abort.Cancel();
        if (!_process.HasExited) { try { _process.Kill(true); } catch (InvalidOperationException) { } }
        _videoPipe?.Dispose();
        _process.StandardInput.Dispose();
        // The drain tasks end once the process's output streams close after exit or kill.
        await Task.WhenAll(stderr, stdout);
        _process.Dispose(); _clock.Stop(); _abort.Dispose();
        // Releases buffered frames so none outlive the recording.
        lock (_videoGate) { _frames.Clear(); _video = null; }
        if (encoderFailure != null)
        {
            if (encoderFailure is Exception exception) ExceptionDispatchInfo.Capture(exception).Throw();
            throw (Exception)encoderFailure;
        }
        // On failure the result points to the temporary file and carries the message.
        return new RecordingResult(failure == null ? Path : _temporaryPath, failure);
    }

    /// <summary>
    /// Reads and discards everything so that FFmpeg never blocks on a full output buffer.
    /// </summary>
    internal static async Task ReadToEndAsync(StreamReader reader)
    {
        var buf = new char[2048];
        while (await reader.ReadAsync(buf) > 0) { }
    }

    /// <summary>
    /// Cancels _abort on any exception and then rethrows it, so Task.WhenAll still observes the
    /// failure.
    /// </summary>
    private async Task CancelOnFailureAsync(Func<Task> writer)
    {
        try
        {
            await writer();
        }
        catch
        {
            _abort.Cancel();
            throw;
        }
    }
}
