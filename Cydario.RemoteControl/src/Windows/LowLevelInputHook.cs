using System.Runtime.InteropServices;

namespace Cydario.RemoteControl.Windows;

/// <summary>
/// Watches the physical keyboard and mouse of this machine with low-level hooks, on a thread of its
/// own that runs the message loop the hooks need. Injected input, including the remote input this
/// host injects itself, is ignored, so only genuine local input is reported.
/// </summary>
public sealed class LowLevelInputHook : IDisposable
{
    private const int KeyboardHook = 13, MouseHook = 14;
    private const int KeyDown = 0x0100, SystemKeyDown = 0x0104, Quit = 0x0012;
    private const int KeyInjected = 0x10, MouseInjected = 0x01;

    private readonly HookProc _keyboardProc, _mouseProc;
    private readonly ManualResetEventSlim _ready = new();
    private Thread? _thread;
    private uint _threadId;
    private volatile bool _stopping;
    // The virtual key of the latest genuine input (0 for the mouse), or -1 when none is pending.
    private int _pending = -1;

    public LowLevelInputHook()
    {
        _keyboardProc = OnKeyboard;
        _mouseProc = OnMouse;
    }

    /// <summary>Win32 error of installing the keyboard hook; 0 when it is installed.</summary>
    public int KeyboardHookError { get; private set; }

    /// <summary>Win32 error of installing the mouse hook; 0 when it is installed.</summary>
    public int MouseHookError { get; private set; }

    /// <summary>True when both hooks are installed within the timeout.</summary>
    public bool Start(TimeSpan timeout)
    {
        if (_thread is null)
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "control-input-hook" };
            _thread.Start();
        }
        return _ready.Wait(timeout) && KeyboardHookError == 0 && MouseHookError == 0;
    }

    /// <summary>Takes the latest genuine local input since the last call: its virtual key, or 0 for the mouse.</summary>
    public bool TryTakePending(out int owner)
    {
        var value = Interlocked.Exchange(ref _pending, -1);
        owner = Math.Max(0, value);
        return value >= 0;
    }

    private void Run()
    {
        IntPtr keyboard = IntPtr.Zero, mouse = IntPtr.Zero;
        try
        {
            _threadId = GetCurrentThreadId();
            // Creates this thread's message queue, so Dispose can post WM_QUIT to it.
            PeekMessage(out _, IntPtr.Zero, 0, 0, 0);
            var module = GetModuleHandle(null);
            keyboard = SetWindowsHookEx(KeyboardHook, _keyboardProc, module, 0);
            if (keyboard == IntPtr.Zero) KeyboardHookError = Marshal.GetLastPInvokeError();
            mouse = SetWindowsHookEx(MouseHook, _mouseProc, module, 0);
            if (mouse == IntPtr.Zero) MouseHookError = Marshal.GetLastPInvokeError();
            _ready.Set();
            while (!_stopping && GetMessage(out _, IntPtr.Zero, 0, 0) > 0) { }
        }
        catch (Exception ex)
        {
            // Without user32 there is no hook; the error is reported instead of ending the process.
            KeyboardHookError = MouseHookError = ex.HResult;
            _ready.Set();
        }
        finally
        {
            if (keyboard != IntPtr.Zero) UnhookWindowsHookEx(keyboard);
            if (mouse != IntPtr.Zero) UnhookWindowsHookEx(mouse);
        }
    }

    private IntPtr OnKeyboard(int code, IntPtr message, IntPtr data)
    {
        // KBDLLHOOKSTRUCT: vkCode at offset 0, flags at offset 8.
        if (code >= 0 && (int)message is KeyDown or SystemKeyDown && (Marshal.ReadInt32(data, 8) & KeyInjected) == 0)
            Interlocked.Exchange(ref _pending, Marshal.ReadInt32(data, 0));
        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private IntPtr OnMouse(int code, IntPtr message, IntPtr data)
    {
        // MSLLHOOKSTRUCT: flags at offset 12, after the point and mouseData.
        if (code >= 0 && (Marshal.ReadInt32(data, 12) & MouseInjected) == 0)
            Interlocked.Exchange(ref _pending, 0);
        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    public void Dispose()
    {
        if (_thread is null || _stopping) return;
        _stopping = true;
        if (_ready.Wait(TimeSpan.FromSeconds(2)) && _threadId != 0)
        {
            try { PostThreadMessage(_threadId, Quit, IntPtr.Zero, IntPtr.Zero); }
            catch (Exception) { /* no user32: the thread has already ended */ }
        }
        _thread.Join(TimeSpan.FromSeconds(2));
    }

    private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct Message { public IntPtr Window; public uint Id; public IntPtr WParam, LParam; public uint Time; public int X, Y; public uint Private; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int hook, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out Message message, IntPtr window, uint min, uint max);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out Message message, IntPtr window, uint min, uint max, uint remove);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, int message, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? name);
}
