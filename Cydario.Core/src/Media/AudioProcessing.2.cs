/*
 * Wraps native Speex echo cancellation and preprocessing for 48 kHz mono audio in 960-sample (20
 * ms) frames. Playback downmixes far-end stereo into a reference buffer, which goes to the echo
 * canceller each time 960 samples fill it. Process converts a captured frame to 16-bit PCM, runs
 * echo capture and then the preprocessor, and writes the result back in place. One lock guards
 * both native states and the shared buffers across Playback, Process and Dispose.
 */
using System.Runtime.InteropServices;

namespace Cydario.Core.Media;

public sealed class AudioProcessing : IDisposable
{
    /// <summary>
    /// Static fields initialize in textual order, so Library is loaded before any export is
    /// resolved. A missing DLL or export surfaces when the type is first touched.
    /// </summary>
    static class Api
    {
        static readonly nint Library = NativeLibrary.Load(Path.Combine(NativeRuntime.Root, "native", "cydario-speex.dll"));
        static T Export<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(Library, name));
        internal static void EnsureLoaded() { _ = Library; }
        internal static readonly Init EchoInit = Export<Init>("speex_echo_state_init"), PreprocessInit = Export<Init>("speex_preprocess_state_init");
        internal static readonly Control EchoControl = Export<Control>("speex_echo_ctl"), PreprocessControl = Export<Control>("speex_preprocess_ctl");
        internal static readonly Destroy EchoDestroy = Export<Destroy>("speex_echo_state_destroy"), PreprocessDestroy = Export<Destroy>("speex_preprocess_state_destroy");
        internal static readonly PlaybackCall EchoPlayback = Export<PlaybackCall>("speex_echo_playback");
        internal static readonly CaptureCall EchoCapture = Export<CaptureCall>("speex_echo_capture");
        internal static readonly Run PreprocessRun = Export<Run>("speex_preprocess_run");
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint Init(int frame, int size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Destroy(nint state);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Control(nint state, int request, nint pointer);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void PlaybackCall(nint state, [In] short[] data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void CaptureCall(nint state, [In] short[] input, [Out] short[] output);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Run(nint state, [In, Out] short[] data);
    }
    nint _echo, _preprocess;
    int _playbackPosition;
    bool _disposed;
    readonly object _gate = new();
    readonly short[] _input = new short[960], _output = new short[960], _playback = new short[960];
    public AudioProcessing(bool denoise, bool echoCancellation, int noiseSuppressionDb = 30)
    {
        Api.EnsureLoaded();
        try
        {
            if (echoCancellation)
            {
                // 9600 samples is 200 ms of echo tail at the 48000 Hz rate set on the next line.
                _echo = Api.EchoInit(960, 9600);
                if (_echo == 0) throw new IOException(Localization.T("无法初始化回声消除。"));
                SetInt(_echo, 24, 48000, Api.EchoControl);
            }
            // The preprocessor is also created when only echo cancellation is requested, because
            // it is linked to the echo state below.
            if (denoise || echoCancellation)
            {
                _preprocess = Api.PreprocessInit(960, 48000);
                if (_preprocess == 0) throw new IOException(Localization.T("无法初始化降噪。"));
                SetInt(_preprocess, 0, denoise ? 1 : 0, Api.PreprocessControl);
                SetInt(_preprocess, 2, 0, Api.PreprocessControl);
                // The strength is clamped to 10..40 and passed negated, so 50 becomes -40 and 5
                // becomes -10.
                SetInt(_preprocess, 18, -Math.Clamp(noiseSuppressionDb, 10, 40), Api.PreprocessControl);
                if (_echo != 0) Api.PreprocessControl(_preprocess, 24, _echo);
            }
        }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Passes the value through a 4-byte unmanaged buffer. The buffer is freed even when the native
    /// call returns nonzero and an IOException is thrown.
    /// </summary>
    static void SetInt(nint state, int command, int value, Api.Control control)
    {
        var memory = Marshal.AllocHGlobal(4);
        try { Marshal.WriteInt32(memory, value); if (control(state, command, memory) != 0) throw new IOException(Localization.T("音频处理设置无效。")); }
        finally { Marshal.FreeHGlobal(memory); }
    }
    public void Playback(float[] stereo, int offset, int count)
    {
        lock (_gate)
        {
            if (_disposed || _echo == 0) return;
            // Consumes left/right pairs and averages them to mono. An odd trailing float is
            // skipped, and a partial frame carries over to the next call through
            // _playbackPosition.
            for (var i = offset; i + 1 < offset + count; i += 2)
            {
                _playback[_playbackPosition++] = Pcm((stereo[i] + stereo[i + 1]) * .5f);
                if (_playbackPosition == 960) { Api.EchoPlayback(_echo, _playback); _playbackPosition = 0; }
            }
        }
    }
    public void Process(float[] frame)
    {
        if (frame.Length != 960) throw new ArgumentException(Localization.T("音频处理需要 20 ms 单声道帧。"));
        lock (_gate)
        {
            if (_disposed) return;
            for (var i = 0; i < 960; i++) _input[i] = Pcm(frame[i]);
            var output = _input;
            // With echo cancellation the result lands in _output; otherwise the preprocessor works
            // in place on _input.
            if (_echo != 0) { Api.EchoCapture(_echo, _input, _output); output = _output; }
            if (_preprocess != 0) Api.PreprocessRun(_preprocess, output);
            for (var i = 0; i < 960; i++) frame[i] = output[i] / 32768f;
        }
    }
    /// <summary>
    /// Scales by 32767, clamps, then truncates toward zero: 1.5 gives 49150.5, which clamps to
    /// 32767, and -0.5 gives -16383.
    /// </summary>
    static short Pcm(float value) => (short)Math.Clamp(value * 32767, short.MinValue, short.MaxValue);
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // The preprocessor was handed the echo state pointer, so it is destroyed first.
            // Zeroing both handles and setting _disposed turn later calls into no-ops.
            if (_preprocess != 0) Api.PreprocessDestroy(_preprocess);
            if (_echo != 0) Api.EchoDestroy(_echo);
            _preprocess = _echo = 0;
        }
    }
}
