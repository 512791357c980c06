/*
 * Cleans captured mono audio in place with native Speex echo cancellation and preprocessing at 48
 * kHz. Playback downmixes speaker output into 960-sample frames that give the echo canceller its
 * reference. Process converts each captured frame to 16-bit, runs echo cancellation and then the
 * preprocessor, and writes the result back as floats. Playback, Process and Dispose share one
 * lock, so the native states are never used during or after destruction.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Cydario.Core.Media;

/// Mono capture processing on 20 ms frames at 48 kHz.
public sealed class AudioProcessing : IDisposable
{
    private const int FrameSamples = 960;

    private nint echo;
    private nint preprocess;
    private int playbackPosition;
    private bool disposed;
    private readonly object gate = new();
    private readonly short[] input = new short[FrameSamples];
    private readonly short[] output = new short[FrameSamples];
    private readonly short[] playback = new short[FrameSamples];

    public AudioProcessing(bool denoise, bool echoCancellation, int noiseSuppressionDb = 30)
    {
        Api.EnsureLoaded();
        try
        {
            if (echoCancellation)
            {
                // Frames are 960 samples and the filter length is 9600 samples, which is 200 ms at
                // 48 kHz.
                echo = Api.EchoInit(FrameSamples, 9600);
                if (echo == 0)
                    throw new IOException(Localization.T("无法初始化回声消除。"));
                SetInt(echo, 24, 48000, Api.EchoControl);
            }

            // The preprocessor is created even for echo cancellation alone, with its denoising
            // switched by the denoise flag.
            if (denoise || echoCancellation)
            {
                preprocess = Api.PreprocessInit(FrameSamples, 48000);
                if (preprocess == 0)
                    throw new IOException(Localization.T("无法初始化降噪。"));
                SetInt(preprocess, 0, denoise ? 1 : 0, Api.PreprocessControl);
                SetInt(preprocess, 2, 0, Api.PreprocessControl);
                // Suppression is passed negated and kept within 10..40: 30 gives -30, 5 gives -10,
                // and 50 gives -40.
                SetInt(preprocess, 18, -Math.Clamp(noiseSuppressionDb, 10, 40), Api.PreprocessControl);
                // The echo state pointer itself is the argument here, so it goes straight to the
                // control call rather than through SetInt.
                if (echo != 0)
                    Api.PreprocessControl(preprocess, 24, echo);
            }
        }
        catch
        {
            // A failed step releases any state already created before the exception is rethrown.
            Dispose();
            throw;
        }
    }

    private static void SetInt(nint state, int command, int value, Api.Control control)
    {
        // The control call reads an int through a pointer, so the value lives in a 4-byte
        // unmanaged block that is freed even when the call fails.
        var pointer = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            Marshal.WriteInt32(pointer, value);
            if (control(state, command, pointer) != 0)
                throw new IOException(Localization.T("音频处理设置无效。"));
        }
        finally { Marshal.FreeHGlobal(pointer); }
    }

    /// Feeds 48 kHz stereo output to the echo canceller as mono 20 ms frames.
    public void Playback(float[] stereo, int offset, int count)
    {
        lock (gate)
        {
            if (disposed || echo == 0) return;
            // Left and right are averaged per pair, and a trailing odd sample is dropped; a
            // partial frame carries over, so 1200 floats give 600 samples and send nothing yet.
            for (var index = offset; index + 1 < offset + count; index += 2)
            {
                playback[playbackPosition++] = Pcm((stereo[index] + stereo[index + 1]) * .5f);
                if (playbackPosition == FrameSamples)
                {
                    Api.EchoPlayback(echo, playback);
                    playbackPosition = 0;
                }
            }
        }
    }

    public void Process(float[] frame)
    {
        // Frames must be exactly 960 samples and are overwritten with the cleaned audio.
        if (frame.Length != FrameSamples)
            throw new ArgumentException(Localization.T("音频处理需要 20 ms 单声道帧。"));
        lock (gate)
        {
            if (disposed) return;
            for (var index = 0; index < FrameSamples; index++)
                input[index] = Pcm(frame[index]);
            var current = input;
            if (echo != 0)
            {
                // Echo output lands in a separate buffer, which then becomes the preprocessor's
                // in-place input.
                Api.EchoCapture(echo, input, output);
                current = output;
            }
            if (preprocess != 0)
                Api.PreprocessRun(preprocess, current);
            // Scaling back divides by 32768 while Pcm multiplies by 32767, so a full-scale 1.0
            // returns as about 0.99997, and out-of-range input clips instead of wrapping.
            for (var index = 0; index < FrameSamples; index++)
                frame[index] = current[index] / 32768f;
        }
    }

    private static short Pcm(float value) => (short)Math.Clamp(value * 32767f, short.MinValue, short.MaxValue);

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            // Dispose runs once, and both states are destroyed under the lock, so no Process or
            // Playback call can be inside them.
            if (preprocess != 0) Api.PreprocessDestroy(preprocess);
            if (echo != 0) Api.EchoDestroy(echo);
            preprocess = echo = 0;
        }
    }

    // All native entry points share the library lifetime.
    private static class Api
    {
        /// <summary>
        /// Static initialization loads the library from the native folder under NativeRuntime.Root
        /// and binds every export at once, so a missing file or export fails the type's first use.
        /// </summary>
        private static readonly nint Library = NativeLibrary.Load(Path.Combine(
            NativeRuntime.Root, "native", "cydario-speex.dll"));
        internal static readonly Init EchoInit = Export<Init>("speex_echo_state_init");
        internal static readonly Init PreprocessInit = Export<Init>("speex_preprocess_state_init");
        internal static readonly Control EchoControl = Export<Control>("speex_echo_ctl");
        internal static readonly Control PreprocessControl = Export<Control>("speex_preprocess_ctl");
        internal static readonly Destroy EchoDestroy = Export<Destroy>("speex_echo_state_destroy");
        internal static readonly Destroy PreprocessDestroy = Export<Destroy>("speex_preprocess_state_destroy");
        internal static readonly PlaybackCall EchoPlayback = Export<PlaybackCall>("speex_echo_playback");
        internal static readonly CaptureCall EchoCapture = Export<CaptureCall>("speex_echo_capture");
        internal static readonly Run PreprocessRun = Export<Run>("speex_preprocess_run");

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void CaptureCall(nint state, [In] short[] input, [Out] short[] output);

        // SpeexEchoState* speex_echo_state_init(int frame, int filter_length)
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate nint Init(int frame, int size);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int Control(nint state, int request, nint pointer);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void Destroy(nint state);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void PlaybackCall(nint state, [In] short[] data);

        // int speex_preprocess_run(SpeexPreprocessState* st, spx_int16_t* audio)
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int Run(nint state, [In, Out] short[] data);

        // Binds a named export of the loaded library.
        private static T Export<T>(string name) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(Library, name));

        /// Forces the native library to load.
        internal static void EnsureLoaded() => _ = Library;
    }
}
