/*
 * Registers the current thread with the Windows multimedia class scheduler (MMCSS) for as long as
 * the object lives, as "Pro Audio" for audio threads and "Playback" otherwise. Elsewhere, or when
 * the service refuses, the thread runs unchanged.
 */
using System.Runtime.InteropServices;

namespace Cydario.Core.Media;

public sealed class WindowsMediaThread : IDisposable
{
    readonly nint _handle;

    public WindowsMediaThread(bool audio)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            uint index = 0;
            _handle = AvSetMmThreadCharacteristics(audio ? "Pro Audio" : "Playback", ref index);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }

    public void Dispose()
    {
        if (_handle != 0) AvRevertMmThreadCharacteristics(_handle);
    }

    [DllImport("avrt.dll", CharSet = CharSet.Unicode)]
    static extern nint AvSetMmThreadCharacteristics(string taskName, ref uint taskIndex);

    [DllImport("avrt.dll")]
    static extern bool AvRevertMmThreadCharacteristics(nint handle);
}
