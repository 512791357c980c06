using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Cydario.RemoteControl.Windows;

/// <summary>
/// Sends input to the interactive desktop with user32's SendInput. Pointer positions arrive as
/// global physical pixels and are scaled onto the virtual desktop; keys go by scan code and text
/// as Unicode key strokes.
/// </summary>
internal sealed class SendInputBackend : ISendInputBackend
{
    private const uint InputMouse = 0, InputKeyboard = 1;
    private const uint MouseMoveFlag = 0x0001, MouseLeftDown = 0x0002, MouseLeftUp = 0x0004,
        MouseRightDown = 0x0008, MouseRightUp = 0x0010, MouseMiddleDown = 0x0020, MouseMiddleUp = 0x0040,
        MouseXDown = 0x0080, MouseXUp = 0x0100, MouseWheel = 0x0800, MouseHWheel = 0x1000,
        MouseVirtualDesk = 0x4000, MouseAbsolute = 0x8000;
    private const uint KeyExtended = 0x0001, KeyUp = 0x0002, KeyUnicode = 0x0004, KeyScanCode = 0x0008;
    private const int VirtualScreenX = 76, VirtualScreenY = 77, VirtualScreenWidth = 78, VirtualScreenHeight = 79;

    /// <summary>
    /// Reading the virtual desktop proves user32 is there before any grant is acknowledged.
    /// </summary>
    public SendInputBackend()
    {
        if (GetSystemMetrics(VirtualScreenWidth) <= 0)
            throw new InvalidOperationException("No interactive desktop to send input to.");
    }

    public void MouseMove(int px, int py)
    {
        int left = GetSystemMetrics(VirtualScreenX), top = GetSystemMetrics(VirtualScreenY);
        int width = Math.Max(2, GetSystemMetrics(VirtualScreenWidth)), height = Math.Max(2, GetSystemMetrics(VirtualScreenHeight));
        // Absolute positions are 0..65535 across the whole virtual desktop.
        Mouse((int)Math.Round((px - left) * 65535.0 / (width - 1)), (int)Math.Round((py - top) * 65535.0 / (height - 1)),
            0, MouseMoveFlag | MouseAbsolute | MouseVirtualDesk);
    }

    public void MouseButton(ControlMouseButton button, bool down)
    {
        var (flags, data) = button switch
        {
            ControlMouseButton.Left => (down ? MouseLeftDown : MouseLeftUp, 0u),
            ControlMouseButton.Right => (down ? MouseRightDown : MouseRightUp, 0u),
            ControlMouseButton.Middle => (down ? MouseMiddleDown : MouseMiddleUp, 0u),
            ControlMouseButton.Back => (down ? MouseXDown : MouseXUp, 1u),
            _ => (down ? MouseXDown : MouseXUp, 2u),
        };
        Mouse(0, 0, data, flags);
    }

    /// <summary>Deltas are in wheel units (120 per notch); precise deltas are finer and pass as they are.</summary>
    public void Wheel(int deltaX, int deltaY, bool precise)
    {
        if (deltaY != 0) Mouse(0, 0, unchecked((uint)deltaY), MouseWheel);
        if (deltaX != 0) Mouse(0, 0, unchecked((uint)deltaX), MouseHWheel);
    }

    public void Key(int scanCode, bool extended, bool down)
        => Send(Keyboard((ushort)scanCode, KeyScanCode | (extended ? KeyExtended : 0) | (down ? 0 : KeyUp)));

    public void Text(string utf8)
    {
        var inputs = new List<Input>(utf8.Length * 2);
        foreach (var unit in utf8)
        {
            inputs.Add(Keyboard(unit, KeyUnicode));
            inputs.Add(Keyboard(unit, KeyUnicode | KeyUp));
        }
        if (inputs.Count > 0) Send([.. inputs]);
    }

    private static void Mouse(int dx, int dy, uint data, uint flags)
        => Send(new Input { Type = InputMouse, Data = new InputUnion { Mouse = new MouseInput { Dx = dx, Dy = dy, MouseData = data, Flags = flags } } });

    private static Input Keyboard(ushort scan, uint flags)
        => new() { Type = InputKeyboard, Data = new InputUnion { Keyboard = new KeyboardInput { Scan = scan, Flags = flags } } };

    private static void Send(params Input[] inputs)
    {
        // SendInput reports how many inputs it inserted; fewer than given means input was blocked.
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
            throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion Data; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx, Dy; public uint MouseData, Flags, Time; public IntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr ExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
