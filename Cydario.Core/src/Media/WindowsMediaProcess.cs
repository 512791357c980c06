/*
 * Asks Windows to treat a media helper process as latency sensitive: EnableHighQos turns off power
 * throttling (EcoQoS) for it and EnableGpuScheduling raises its GPU scheduling priority class. Both
 * are best effort and do nothing elsewhere or when Windows refuses.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Cydario.Core.Media;

public static class WindowsMediaProcess
{
    const int ProcessPowerThrottling = 4;
    const uint PowerThrottlingCurrentVersion = 1, PowerThrottlingExecutionSpeed = 1;
    const int SchedulingPriorityClassHigh = 4;

    [StructLayout(LayoutKind.Sequential)]
    struct PowerThrottlingState { public uint Version, ControlMask, StateMask; }

    public static void EnableHighQos(Process process)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // Control mask set with state mask clear means "never throttle execution speed".
            var state = new PowerThrottlingState { Version = PowerThrottlingCurrentVersion, ControlMask = PowerThrottlingExecutionSpeed };
            SetProcessInformation(process.Handle, ProcessPowerThrottling, ref state, Marshal.SizeOf<PowerThrottlingState>());
        }
        catch (Exception e) when (e is InvalidOperationException or EntryPointNotFoundException or DllNotFoundException or System.ComponentModel.Win32Exception)
        {
            AppLog.Write("media-process", e.Message);
        }
    }

    public static void EnableGpuScheduling(Process process)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            D3DKMTSetProcessSchedulingPriorityClass(process.Handle, SchedulingPriorityClassHigh);
        }
        catch (Exception e) when (e is InvalidOperationException or EntryPointNotFoundException or DllNotFoundException or System.ComponentModel.Win32Exception)
        {
            AppLog.Write("media-process", e.Message);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetProcessInformation(nint process, int informationClass, ref PowerThrottlingState information, int size);

    [DllImport("gdi32.dll")]
    static extern int D3DKMTSetProcessSchedulingPriorityClass(nint process, int priority);
}
