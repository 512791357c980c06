/*
 * Routes live microphone input to an output device through WASAPI so the user hears themselves.
 * Captured bytes go into a buffer, which becomes a float sample chain. The chain optionally
 * downmixes, resamples to 48 kHz and runs 20 ms frames through AudioProcessing. It then applies
 * input gain, meters the peak into Level, and applies output volume before playback. Device
 * failures surface through Error. Dispose is idempotent, and a shared flag stops capture callbacks
 * from feeding the buffer once disposal starts.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Cydario.Core.Media;

[SupportedOSPlatform("windows")]
public sealed class MicrophoneMonitor : IDisposable
{
    private MMDeviceEnumerator? _enumerator;
    private MMDevice? _input;
    private MMDevice? _output;
    private WasapiCapture? _capture;
    private WasapiOut? _playback;
    private VolumeSampleProvider? _gain;
    private VolumeSampleProvider? _volume;
    private AudioProcessing? _processing;
    private int _disposed;

    public float Level { get; private set; }
    public string? Error { get; private set; }
    /// <summary>
    /// Values are clamped to 0–2, so 3.5 becomes 2. The setter does nothing if the gain provider
    /// was never created.
    /// </summary>
    public float InputGain { set { if (_gain is not null) _gain.Volume = Math.Clamp(value, 0, 2); } }
    public float OutputVolume { set { if (_volume is not null) _volume.Volume = Math.Clamp(value, 0, 2); } }

    public MicrophoneMonitor(string? inputId, string? outputId, float gain, float volume,
        bool denoise = false, int suppressionDb = 30)
    {
        try
        {
            _enumerator = new MMDeviceEnumerator();
            // A null or empty id selects the default communications capture endpoint; the output
            // falls back to the default multimedia render endpoint.
            _input = string.IsNullOrEmpty(inputId) ? _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications) : _enumerator.GetDevice(inputId);
            _output = string.IsNullOrEmpty(outputId) ? _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia) : _enumerator.GetDevice(outputId);
            _capture = new WasapiCapture(_input, true, 20);
            // The buffer holds 400 ms and drops data that does not fit. ReadFully pads reads with
            // silence, so playback never sees the stream end even when capture stalls.
            var buffer = new BufferedWaveProvider(_capture.WaveFormat)
            {
                BufferDuration = TimeSpan.FromMilliseconds(400),
                DiscardOnBufferOverflow = true,
                ReadFully = true
            };
            ISampleProvider source = buffer.ToSampleProvider();
            if (denoise)
            {
                // 960 mono samples at 48 kHz make one 20 ms frame, the unit ProcessedSamples feeds
                // to the processor.
                if (source.WaveFormat.Channels == 2) source = new StereoToMonoSampleProvider(source);
                if (source.WaveFormat.Channels != 1) throw new IOException(Localization.T("音频处理需要 20 ms 单声道帧。"));
                if (source.WaveFormat.SampleRate != 48000) source = new WdlResamplingSampleProvider(source, 48000);
                _processing = new AudioProcessing(true, false, suppressionDb);
                source = new ProcessedSamples(source, _processing);
            }
            _gain = new VolumeSampleProvider(source) { Volume = Math.Clamp(gain, 0, 2) };
            // One notification per tenth of a second, for example 48000 / 10 = 4800 samples at 48
            // kHz.
            var metering = new MeteringSampleProvider(_gain) { SamplesPerNotification = _gain.WaveFormat.SampleRate / 10 };
            // Level is the loudest channel peak after input gain but before output volume, so
            // changing the volume leaves the meter unchanged.
            metering.StreamVolume += (_, e) => Level = e.MaxSampleValues.Max();
            _volume = new VolumeSampleProvider(metering) { Volume = Math.Clamp(volume, 0, 2) };
            _playback = new WasapiOut(_output, AudioClientShareMode.Shared, true, 60);
            _playback.Init(_volume);
            _capture.DataAvailable += (_, e) => { if (Volatile.Read(ref _disposed) == 0) buffer.AddSamples(e.Buffer, 0, e.BytesRecorded); };
            _capture.RecordingStopped += (_, e) => { if (e.Exception is not null) Error = Localization.T("麦克风已断开，请重新选择设备。"); };
            _playback.PlaybackStopped += (_, e) => { if (e.Exception is not null) { AppLog.Write("microphone-monitor-output", e.Exception.ToString()); Error = Localization.T("输出设备已断开，请重新选择设备。"); } };
            // Playback starts first; until capture data arrives, the buffer supplies silence.
            _playback.Play();
            _capture.StartRecording();
        }
        catch
        {
            // Releases whatever was built before the failure; Dispose tolerates null fields.
            Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Only the first call proceeds, and the flag it sets makes later DataAvailable callbacks
        // skip the buffer.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _capture?.Dispose(); _playback?.Dispose(); _processing?.Dispose(); _input?.Dispose(); _output?.Dispose(); _enumerator?.Dispose();
        Level = 0;
    }

    /// <summary>
    /// Regroups reads of any size into fixed 960-sample frames for the processor, then hands out
    /// whatever each frame holds after processing.
    /// </summary>
    private sealed class ProcessedSamples(ISampleProvider source, AudioProcessing processor) : ISampleProvider
    {
        private const int FrameSamples = 960;
        private readonly float[] _frame = new float[FrameSamples];
        /// <summary>
        /// Starting at FrameSamples forces the first Read to fill a frame.
        /// </summary>
        private int _position = FrameSamples;

        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int produced = 0;
            while (produced < count)
            {
                if (_position == FrameSamples)
                {
                    int read = 0;
                    // Reads until the frame is full or the source returns 0. If the source returns
                    // 500 then 0, samples 500–959 are zeroed before processing.
                    while (read < FrameSamples)
                    {
                        int n = source.Read(_frame, read, FrameSamples - read);
                        if (n == 0) break;
                        read += n;
                    }
                    Array.Clear(_frame, read, FrameSamples - read);
                    processor.Process(_frame);
                    _position = 0;
                }
                // With a fresh frame and count 1000, this copies 960, refills, then copies 40. The
                // next Read then uses the remaining 920 before refilling.
                int copy = Math.Min(count - produced, FrameSamples - _position);
                // BlockCopy takes byte offsets, hence the sizeof(float) factors.
                Buffer.BlockCopy(_frame, _position * sizeof(float), buffer, (offset + produced) * sizeof(float), copy * sizeof(float));
                _position += copy;
                produced += copy;
            }
            // Each pass copies at least one sample, so this always equals count.
            return produced;
        }
    }
}
