/*
 * Wraps a native SoundTouch instance that changes the tempo of interleaved stereo 48 kHz float
 * audio. Callers Put samples with a tempo factor, then Receive whatever output is ready, and Flush
 * pushes out the remaining input. Dispose zeroes the handle, and Put checks for that.
 */
using System.Runtime.InteropServices;

namespace Cydario.Core.Media;

public sealed class AudioTimeStretch : IDisposable
{
    /// <summary>
    /// Library is declared before the exports, so static initialization loads the DLL first. Each
    /// export name gets the soundtouch_ prefix.
    /// </summary>
    static class Api
    {
        static T Get<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(Library, "soundtouch_" + name));
        static readonly nint Library = NativeLibrary.Load(Path.Combine(NativeRuntime.Root, "native", "SoundTouchDLL_x64.dll"));
        internal static readonly CreateCall Create = Get<CreateCall>("createInstance");
        internal static readonly DestroyCall Destroy = Get<DestroyCall>("destroyInstance");
        internal static readonly UintCall Channels = Get<UintCall>("setChannels"), SampleRate = Get<UintCall>("setSampleRate");
        internal static readonly FloatCall Tempo = Get<FloatCall>("setTempo");
        internal static readonly SettingCall Setting = Get<SettingCall>("setSetting");
        internal static readonly GetCall GetSetting = Get<GetCall>("getSetting");
        internal static readonly CountCall Unprocessed = Get<CountCall>("numUnprocessedSamples"), Available = Get<CountCall>("numSamples");
        internal static readonly PutCall Put = Get<PutCall>("putSamples");
        internal static readonly ReceiveCall Receive = Get<ReceiveCall>("receiveSamples");
        internal static readonly FlushCall Flush = Get<FlushCall>("flush");
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint CreateCall();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void DestroyCall(nint h);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int UintCall(nint h, uint value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void FloatCall(nint h, float value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SettingCall(nint h, int id, int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int GetCall(nint h, int id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate uint CountCall(nint h);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int PutCall(nint h, [In] float[] samples, uint frames);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate uint ReceiveCall(nint h, [Out] float[] samples, uint frames);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int FlushCall(nint h);
    }
    nint _handle; float _tempo = 1;
    /// <summary>
    /// Native counts are per-channel frames, so dividing by 48 gives milliseconds at the 48000 Hz
    /// rate set in the constructor; for example, 960 frames is 20 ms.
    /// </summary>
    public double LatencyMilliseconds => Api.GetSetting(_handle, 8) / 48.0;
    public double BufferedMilliseconds => (Api.Unprocessed(_handle) + Api.Available(_handle)) / 48.0;
    public AudioTimeStretch()
    {
        _handle = Api.Create();
        if (_handle == 0) throw new IOException("SoundTouch initialization failed");
        Api.Channels(_handle, 2); Api.SampleRate(_handle, 48000); Api.Setting(_handle, 3, 20); Api.Setting(_handle, 4, 8); Api.Setting(_handle, 5, 8);
    }
    public void Put(float[] samples, int count, double tempo = 1)
    {
        ObjectDisposedException.ThrowIf(_handle == 0, this);
        // Tempo is clamped to 0.97..1.05, so 1.2 becomes 1.05. The native setter runs only when
        // the value moves by more than 0.0001.
        var speed = (float)Math.Clamp(tempo, .97, 1.05);
        if (Math.Abs(speed - _tempo) > .0001) { Api.Tempo(_handle, speed); _tempo = speed; }
        // count is in floats, and halving it gives frames, so 1920 interleaved floats are 960
        // frames.
        if (Api.Put(_handle, samples, (uint)(count / 2)) == 0) throw new IOException("SoundTouch rejected audio samples");
    }
    /// <summary>
    /// Requests up to half the array length in frames, then doubles the frame count returned to
    /// give the number of floats written.
    /// </summary>
    public int Receive(float[] samples) => (int)Api.Receive(_handle, samples, (uint)(samples.Length / 2)) * 2;
    public void Flush() => Api.Flush(_handle);
    public void Dispose()
    {
        // Exchange hands the handle to exactly one caller, so concurrent or repeated Dispose calls
        // destroy it only once.
        var value = Interlocked.Exchange(ref _handle, 0);
        if (value != 0) Api.Destroy(value);
    }
}
