/*
 * Replaces wheel scrolling in every ScrollViewer with an eased animation. Initialize registers a
 * class-wide wheel handler and sets 8-pixel scroll bars. OnWheel finds the nearest viewer that can
 * still move in the wheel's direction and passes the event to Wheel. Wheel converts notches to
 * pixels and drives a Motion stored per viewer. Each Motion moves VerticalOffset on every
 * rendering frame over 160 ms with a cubic ease-out. Cancel, Shift and MovingAwayFromEnd let other
 * code stop, offset or query a running motion.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Cydario.Desktop;

internal static class SmoothScroll
{
    private static readonly ConditionalWeakTable<ScrollViewer, Motion> Motions = new();
    private sealed class Motion {
        private readonly ScrollViewer _scroll; private double _from, _target, _last; private long _started; private bool _running;
        /// <summary>
        /// True only while the motion is heading to a point more than 2 px above the bottom.
        /// </summary>
        public bool AwayFromEnd => _running && _target < _scroll.ScrollableHeight - 2;
        /// <summary>
        /// A mouse press, touch, key press or unload stops the motion so that direct input takes
        /// over at once.
        /// </summary>
        public Motion(ScrollViewer scroll) { _scroll = scroll; scroll.Unloaded += (_, _) => Stop(); scroll.PreviewMouseDown += (_, _) => Stop(); scroll.PreviewTouchDown += (_, _) => Stop(); scroll.PreviewKeyDown += (_, _) => Stop(); }
        public void Move(double delta, bool logical) {
            // If the offset drifted more than 2 px from the last animated value, something else
            // scrolled, so the motion restarts from the current offset.
            if (_running && Math.Abs(_scroll.VerticalOffset - _last) > 2)
                Stop();
            var priorTarget = _target;
            _from = _last = _scroll.VerticalOffset;
            // Wheel turns in the same direction add to the previous target, while a reversal
            // starts from the current offset. For example, a motion heading to 300 plus another
            // 120 px gives 420.
            var baseline = _running && Math.Sign(delta) == Math.Sign(priorTarget - _from) ? priorTarget : _from;
            _target = Math.Clamp(baseline + delta, 0, _scroll.ScrollableHeight);
            // With reduced motion, with animations switched off, or for page-style scrolling, the
            // view jumps straight to the target.
            if (UiMotion.ReduceMotion || !SystemParameters.ClientAreaAnimation || logical)
            {
                Stop();
                _scroll.ScrollToVerticalOffset(_target);
                return;
            }
            _started = Stopwatch.GetTimestamp();
            if (!_running)
            {
                _running = true;
                CompositionTarget.Rendering += Frame;
            }
        }
        private void Frame(object? sender, EventArgs args) {
            if (!_scroll.IsLoaded) { Stop(); return; }
            // t is the fraction of 160 ms elapsed. The ease 1-(1-t)^3 covers 87.5% of the distance
            // at t=0.5. The target is clamped again each frame because the scrollable height can
            // shrink.
            var t = Math.Clamp(Stopwatch.GetElapsedTime(_started).TotalMilliseconds / 160.0, 0, 1);
            _target = Math.Clamp(_target, 0, _scroll.ScrollableHeight);
            _last = _from + (_target - _from) * (1 - Math.Pow(1 - t, 3));
            _scroll.ScrollToVerticalOffset(_last);
            if (t >= 1) Stop();
        }
        public void Stop() { if (_running) CompositionTarget.Rendering -= Frame; _running = false; }
        /// <summary>
        /// Moving all three points together keeps the drift check in Move from mistaking an outside
        /// offset change for user scrolling.
        /// </summary>
        public void Shift(double delta) { if (_running) { _from += delta; _target += delta; _last += delta; } }
    }
    public static void Initialize() {
        EventManager.RegisterClassHandler(typeof(ScrollViewer), Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnWheel));
        System.Windows.Application.Current.Resources[SystemParameters.VerticalScrollBarWidthKey] = System.Windows.Application.Current.Resources[SystemParameters.HorizontalScrollBarHeightKey] = 8.0;
    }
    private static void OnWheel(object sender, MouseWheelEventArgs e) {
        // Wheel events with a modifier key held are left to other handlers.
        if (e.Handled || Keyboard.Modifiers != ModifierKeys.None) return;
        // Visual parents are followed for visuals and logical parents for other elements, such as
        // text content.
        for (DependencyObject? o = e.OriginalSource as DependencyObject; o is not null; o = o is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o)) {
            if (o is ScrollViewer s && s.ScrollableHeight > 0 && (e.Delta > 0 ? s.VerticalOffset > 0 : s.VerticalOffset < s.ScrollableHeight)) { Wheel(s, e.Delta); e.Handled = true; return; }
        }
    }
    public static void Cancel(ScrollViewer scroll) { if (scroll is not null && Motions.TryGetValue(scroll, out var motion)) motion.Stop(); }
    public static void Shift(ScrollViewer scroll, double delta) { if (Motions.TryGetValue(scroll, out var motion)) motion.Shift(delta); }
    /// <summary>
    /// False when the system wheel setting scrolls nothing (0 lines).
    /// </summary>
    public static bool CanWheel => SystemParameters.WheelScrollLines != 0;
    public static bool MovingAwayFromEnd(ScrollViewer scroll) => Motions.TryGetValue(scroll, out var motion) && motion.AwayFromEnd;
    /// <summary>
    /// Each 120 units of delta is one notch. A negative line setting scrolls a whole viewport per
    /// notch. Otherwise each line is 20 px, or one unit when item scrolling has a viewport under
    /// half the viewer's height. For example, 3 lines and a delta of -120 move down by 60 px.
    /// </summary>
    public static void Wheel(ScrollViewer scroll, int delta) { var lines = SystemParameters.WheelScrollLines; var pageScroll = scroll.CanContentScroll && scroll.ViewportHeight < scroll.ActualHeight / 2; var scale = lines < 0 ? scroll.ViewportHeight : Math.Max(0, lines) * (pageScroll ? 1 : 20); Motions.GetValue(scroll, value => new Motion(value)).Move(-delta / 120.0 * scale, pageScroll); }
}
