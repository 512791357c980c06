/*
 * The viewer side of remote control: the window's mouse, keyboard and IME events go to the
 * current ViewerSession while this client controls the watched screen. Positions are mapped from
 * the video image onto the captured region; a point in the letterbox is not sent. Keys go as scan
 * codes; text typed through an IME goes as text once it is committed. Held buttons and keys are
 * released on the remote side when capture, focus or the window is lost.
 */
using System.Windows;
using System.Windows.Input;
using Cydario.RemoteControl;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Keys whose scan code carries the E0 prefix; MapVirtualKey gives the code without it.
    /// </summary>
    private static readonly HashSet<Key> ExtendedRemoteKeys =
    [
        Key.RightCtrl, Key.RightAlt, Key.Insert, Key.Delete, Key.Home, Key.End, Key.PageUp, Key.PageDown,
        Key.Left, Key.Right, Key.Up, Key.Down, Key.NumLock, Key.Divide, Key.LWin, Key.RWin, Key.Apps, Key.PrintScreen
    ];

    private bool TryMapRemotePoint(ViewerSession viewer, Point point, out double x, out double y) =>
        viewer.Geometry.TryMapViewport(point.X, point.Y, VideoImage.ActualWidth, VideoImage.ActualHeight, out x, out y);

    private static ControlMouseButton? RemoteButton(MouseButton button) => button switch
    {
        MouseButton.Left => ControlMouseButton.Left,
        MouseButton.Right => ControlMouseButton.Right,
        MouseButton.Middle => ControlMouseButton.Middle,
        MouseButton.XButton1 => ControlMouseButton.Back,
        MouseButton.XButton2 => ControlMouseButton.Forward,
        _ => null
    };

    private static ControlModifiers RemoteModifiers()
    {
        var modifiers = Keyboard.Modifiers;
        var result = ControlModifiers.None;
        if (modifiers.HasFlag(ModifierKeys.Shift)) result |= ControlModifiers.Shift;
        if (modifiers.HasFlag(ModifierKeys.Control)) result |= ControlModifiers.Control;
        if (modifiers.HasFlag(ModifierKeys.Alt)) result |= ControlModifiers.Alt;
        if (modifiers.HasFlag(ModifierKeys.Windows)) result |= ControlModifiers.Win;
        return result;
    }

    private static int RemoteScanCode(Key key) =>
        (int)MapVirtualKey((uint)KeyInterop.VirtualKeyFromKey(key), 0);

    private void RemoteMouseMove(object sender, MouseEventArgs e)
    {
        var viewer = CurrentRemoteViewer;
        if (viewer == null || !TryMapRemotePoint(viewer, e.GetPosition(VideoImage), out double x, out double y)) return;
        // An unchanged position is not sent again.
        if (x == _lastRemoteX && y == _lastRemoteY) return;
        _lastRemoteX = x;
        _lastRemoteY = y;
        viewer.Pointer(x, y);
    }

    private void RemoteMouseDown(object sender, MouseButtonEventArgs e)
    {
        var viewer = CurrentRemoteViewer;
        if (viewer == null || RemoteButton(e.ChangedButton) is not { } button ||
            !TryMapRemotePoint(viewer, e.GetPosition(VideoImage), out double x, out double y)) return;
        e.Handled = true;
        // Keys and IME text follow the click, and the capture keeps the release on this image.
        RemoteImeInput.Focus();
        _remoteButtons.Add(e.ChangedButton);
        VideoImage.CaptureMouse();
        _lastRemoteX = x;
        _lastRemoteY = y;
        viewer.Button(button, true, x, y);
    }

    private void RemoteMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only a button whose press was sent is released.
        if (!_remoteButtons.Remove(e.ChangedButton)) return;
        e.Handled = true;
        var viewer = CurrentRemoteViewer;
        if (viewer != null && RemoteButton(e.ChangedButton) is { } button)
        {
            if (TryMapRemotePoint(viewer, e.GetPosition(VideoImage), out double x, out double y))
                viewer.Button(button, false, x, y);
            else viewer.Button(button, false);
        }
        if (_remoteButtons.Count == 0) ReleaseRemoteCapture();
    }

    private void RemoteMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var viewer = CurrentRemoteViewer;
        if (viewer == null || !TryMapRemotePoint(viewer, e.GetPosition(VideoImage), out double x, out double y)) return;
        e.Handled = true;
        // A delta that is not a whole notch of 120 comes from a precise wheel or touchpad.
        viewer.Wheel(0, e.Delta, e.Delta % 120 != 0, x, y);
    }

    /// <summary>
    /// WM_MOUSEHWHEEL: the delta is the high word of param, the screen position is in data. Returns
    /// true when the wheel went to the remote screen.
    /// </summary>
    private bool ForwardRemoteHorizontalWheel(nint param, nint data)
    {
        var viewer = CurrentRemoteViewer;
        if (viewer == null || !VideoImage.IsMouseOver) return false;
        int delta = (short)(((long)param >> 16) & 0xFFFF);
        var screen = new Point((short)((long)data & 0xFFFF), (short)(((long)data >> 16) & 0xFFFF));
        if (!TryMapRemotePoint(viewer, VideoImage.PointFromScreen(screen), out double x, out double y)) return false;
        viewer.Wheel(delta, 0, delta % 120 != 0, x, y);
        return true;
    }

    private void RemoteKeyDown(object sender, KeyEventArgs e)
    {
        var viewer = CurrentRemoteViewer;
        if (viewer == null || !RemoteInputFocused) return;
        // A key the IME takes starts a composition; its text is sent when committed.
        if (e.Key == Key.ImeProcessed)
        {
            _remoteComposing = true;
            return;
        }
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        int scanCode = RemoteScanCode(key);
        if (scanCode == 0) return;
        e.Handled = true;
        // A local shortcut is consumed by the viewer and not sent, so it is not held either.
        if (viewer.Key(scanCode, ExtendedRemoteKeys.Contains(key), true, RemoteModifiers()))
            _remoteKeys.Add(key);
    }

    private void RemoteKeyUp(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (!_remoteKeys.Remove(key)) return;
        e.Handled = true;
        CurrentRemoteViewer?.Key(RemoteScanCode(key), ExtendedRemoteKeys.Contains(key), false, RemoteModifiers());
    }

    private void RemoteCompositionStarted(object sender, TextCompositionEventArgs e)
    {
        // Characters of keys already sent as scan codes are kept out of the IME box.
        if (CurrentRemoteViewer != null && !_remoteComposing) e.Handled = true;
    }

    private void RemoteTextCommitted(object sender, TextCompositionEventArgs e)
    {
        var viewer = CurrentRemoteViewer;
        if (viewer == null) return;
        e.Handled = true;
        if (_remoteComposing && !string.IsNullOrEmpty(e.Text)) viewer.Text(e.Text);
        ResetRemoteComposition();
    }

    private void RemoteKeyboardFocusLost(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus moving between the video image and the IME box keeps the keys held.
        if (RemoteInputFocused) return;
        ReleaseRemoteKeys();
        ResetRemoteComposition();
    }

    private void RemoteMouseCaptureLost(object sender, MouseEventArgs e)
    {
        // A release this window started itself is not handled twice.
        if (_releasingRemoteCapture) return;
        ReleaseRemoteCapture();
    }

    private void RemoteWindowDeactivated(object? sender, EventArgs e)
    {
        ReleaseRemoteKeys();
        ReleaseRemoteCapture();
        ResetRemoteComposition();
    }

    private void ReleaseRemoteKeys()
    {
        var viewer = CurrentRemoteViewer;
        foreach (var key in _remoteKeys)
            viewer?.Key(RemoteScanCode(key), ExtendedRemoteKeys.Contains(key), false);
        _remoteKeys.Clear();
    }

    /// <summary>
    /// Releases the held buttons on the remote side and the mouse capture of the video image.
    /// </summary>
    private void ReleaseRemoteCapture()
    {
        var viewer = CurrentRemoteViewer;
        foreach (var pressed in _remoteButtons)
            if (RemoteButton(pressed) is { } button) viewer?.Button(button, false);
        _remoteButtons.Clear();
        if (!VideoImage.IsMouseCaptured) return;
        _releasingRemoteCapture = true;
        try { VideoImage.ReleaseMouseCapture(); }
        finally { _releasingRemoteCapture = false; }
    }

    private void ResetRemoteComposition()
    {
        _remoteComposing = false;
        RemoteImeInput.Clear();
    }
}
