/*
 * Finds monitors and top-level windows through Win32 and DWM calls and describes them as capture
 * targets. List returns monitors first, numbered in enumeration order, then visible, uncloaked,
 * unowned, titled windows of other processes. Bounds, Size, DisplayNumber and Displays read
 * geometry and device names for a handle. Before a window is captured, PrepareAsync confirms it
 * still belongs to its process and restores it if minimized. GraphicsCaptureInput turns the handle
 * into an FFmpeg input string, and lost targets surface as IOException with localized text.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Cydario.Core.Media;

/// <summary>
/// Handle is an HMONITOR when IsMonitor is set, otherwise an HWND; List gives monitors ProcessId 0.
/// </summary>
public record CaptureSource(string Name, nint Handle, int ProcessId, bool IsMonitor)
{
	public override string ToString() => Name;
}
public sealed record DisplayBounds(string Device, int X, int Y, int Width, int Height);

public static class CaptureSources
{
	/// <summary>
	/// Enumeration callbacks return true to keep enumerating.
	/// </summary>
	private delegate bool EnumMonitorsProc(nint monitor, nint hdc, nint rect, nint data);
	private delegate bool EnumWindowsProc(nint handle, nint data);
	[StructLayout(LayoutKind.Sequential)]
	private struct Rect { public int Left, Top, Right, Bottom; }
	[StructLayout(LayoutKind.Sequential)]
	private struct MonitorInfo { public int Size; public Rect Monitor; public Rect Work; public uint Flags; }
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct MonitorInfoEx { public int Size; public Rect Monitor; public Rect Work; public uint Flags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device; }
	[DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint data);
	[DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hWnd);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hWnd, StringBuilder text, int count);
	[DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
	[DllImport("user32.dll")] private static extern nint GetWindow(nint hWnd, uint command);
	[DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint rect, EnumMonitorsProc callback, nint data);
	[DllImport("dwmapi.dll", CharSet = CharSet.Unicode)] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);
	[DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out Rect rect);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
	/// <summary>
	/// Bound explicitly to GetMonitorInfoW so the larger struct, with its device name, is filled.
	/// </summary>
	[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")] private static extern bool GetMonitorInfoEx(nint monitor, ref MonitorInfoEx info);
	[DllImport("user32.dll")] private static extern bool IsIconic(nint window);
	[DllImport("user32.dll")] private static extern bool IsWindow(nint window);
	[DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint window, int command);

	public static async Task PrepareAsync(CaptureSource source, CancellationToken token)
	{
		if (source.IsMonitor) return;
		GetWindowThreadProcessId(source.Handle, out uint current);
		// A ProcessId of 0 skips the owner check; otherwise a handle now held by a different
		// process counts as closed.
		if (!IsWindow(source.Handle) || source.ProcessId > 0 && current != source.ProcessId) throw new IOException(Localization.T("目标窗口已经关闭，请重新选择。"));
		if (!IsIconic(source.Handle)) return;
		ShowWindowAsync(source.Handle, 9); // SW_RESTORE
		// Polls up to 40 times at 50 ms, about two seconds, and waits a further 200 ms once the
		// window is no longer minimized.
		for (int i = 0; i < 40; i++)
		{
			await Task.Delay(50, token).ConfigureAwait(false);
			if (!IsWindow(source.Handle)) throw new IOException(Localization.T("目标窗口已经关闭，请重新选择。"));
			if (!IsIconic(source.Handle)) { await Task.Delay(200, token).ConfigureAwait(false); return; }
		}
		throw new IOException(Localization.T("无法恢复最小化窗口，请手动还原该窗口后重试。"));
	}

	public static int? DisplayNumber(CaptureSource source)
	{
		if (!source.IsMonitor) return null;
		var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>(), Device = string.Empty };
		if (!GetMonitorInfoEx(source.Handle, ref info)) return null;
		// Parses the digits after the last "DISPLAY", so a device named \\.\DISPLAY2 gives 2; a
		// missing marker, non-numeric text or a value of 0 or less gives null.
		int marker = info.Device.LastIndexOf("DISPLAY", StringComparison.OrdinalIgnoreCase);
		return marker >= 0 && int.TryParse(info.Device[(marker + 7)..], out int number) && number > 0 ? number : null;
	}

	public static (int Width, int Height) Size(CaptureSource source)
	{
		var (_, _, width, height) = Bounds(source);
		return (width, height);
	}

	/// <summary>
	/// The FFmpeg lavfi input that captures the window or monitor as a GPU texture, scaled to
	/// width x height with its aspect kept, at up to fps frames per second, cursor included.
	/// </summary>
	public static string GraphicsCaptureInput(CaptureSource source, int width, int height, int fps) =>
		$"gfxcapture={(source.IsMonitor ? "hmonitor" : "hwnd")}={source.Handle}:" +
		$"max_framerate={fps}:capture_cursor=1:width={width}:height={height}:resize_mode=scale_aspect";

	public static (int X, int Y, int Width, int Height) Bounds(CaptureSource source)
	{
		Rect rect;
		if (source.IsMonitor)
		{
			var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
			if (!GetMonitorInfo(source.Handle, ref info)) throw new IOException(Localization.T("目标屏幕已经断开，请重新选择。"));
			rect = info.Monitor;
		}
		else if (!GetWindowRect(source.Handle, out rect))
		{
			throw new IOException(Localization.T("目标窗口已经关闭，请重新选择。"));
		}
		// Width and height are clamped to at least 2, so an empty rectangle still yields a usable
		// size.
		return (rect.Left, rect.Top, Math.Max(2, rect.Right - rect.Left), Math.Max(2, rect.Bottom - rect.Top));
	}

	public static IReadOnlyList<DisplayBounds> Displays()
	{
		List<DisplayBounds> displays = [];
		// The callback runs synchronously during the call, so the list is complete when it
		// returns.
		EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
		{
			var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>(), Device = string.Empty };
			if (GetMonitorInfoEx(monitor, ref info))
				displays.Add(new(info.Device, info.Monitor.Left, info.Monitor.Top, Math.Max(2, info.Monitor.Right - info.Monitor.Left), Math.Max(2, info.Monitor.Bottom - info.Monitor.Top)));
			return true;
		}, 0);
		return displays;
	}

	public static IReadOnlyList<CaptureSource> List()
	{
		List<CaptureSource> sources = [];
		EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
		{
			// Before any window is added, Count equals the monitors seen so far, so monitors are
			// numbered from 1.
			sources.Add(new(Localization.F("整个屏幕 {0}", sources.Count + 1), monitor, 0, true));
			return true;
		}, 0);
		EnumWindows((window, _) =>
		{
			// Command 4 is GW_OWNER; owned windows such as dialogs are skipped.
			if (!IsWindowVisible(window) || GetWindow(window, 4) != 0) return true;
			// Attribute 14 is DWMWA_CLOAKED; a nonzero value means DWM hides the window, so it is
			// not listed.
			DwmGetWindowAttribute(window, 14, out int cloaked, 4);
			if (cloaked != 0) return true;
			var text = new StringBuilder(512);
			GetWindowText(window, text, text.Capacity);
			GetWindowThreadProcessId(window, out uint pid);
			// Untitled windows and this process's own windows are excluded.
			if (text.Length > 0 && pid != Environment.ProcessId) sources.Add(new(text.ToString(), window, (int)pid, false));
			return true;
		}, 0);
		return sources;
	}
}
