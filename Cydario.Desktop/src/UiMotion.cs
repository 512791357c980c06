/*
 * Provides motion cues for WPF elements through attached properties: Occupied pulses an element's
 * opacity while set, Interactive shrinks a button's templated Feedback part while pressed, and
 * Reveal fades an element in once. Every cue consults Enabled, which needs both ReduceMotion
 * cleared and the system's client-area animation setting on. When either setting changes,
 * RefreshPreference restarts or stops the pulse on every tracked occupied element, then raises
 * PreferenceChanged.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Cydario.Desktop;

// Small shared cues that acknowledge interaction without drawing attention
// away from the current task.
public static class UiMotion
{
    private static bool _reduceMotion;
    internal static event Action? PreferenceChanged;

    static UiMotion()
    {
        // This event may arrive off the UI thread, so the refresh is marshalled to the
        // application's dispatcher; with no application, or a dispatcher already shutting down,
        // the change is ignored.
        SystemParameters.StaticPropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(SystemParameters.ClientAreaAnimation))
                return;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted)
                return;
            if (dispatcher.CheckAccess())
                RefreshPreference();
            else
                dispatcher.BeginInvoke(RefreshPreference);
        };
    }

    public static bool ReduceMotion
    {
        get => _reduceMotion;
        set
        {
            if (_reduceMotion == value) return;
            _reduceMotion = value;
            RefreshPreference();
        }
    }

    private static void RefreshPreference()
    {
        // Dead weak references are pruned first, so elements collected without ever being unset do
        // not accumulate in the list.
        OccupiedElements.RemoveAll(r => !r.TryGetTarget(out _));
        foreach (var reference in OccupiedElements)
        {
            if (reference.TryGetTarget(out var element))
                UpdateOccupied(element);
        }
        PreferenceChanged?.Invoke();
    }

    /// <summary>
    /// Weak references let an occupied element be collected even though this static list tracks it
    /// for preference refreshes.
    /// </summary>
    private static readonly List<WeakReference<FrameworkElement>> OccupiedElements = [];
    public static readonly DependencyProperty OccupiedProperty =
        DependencyProperty.RegisterAttached("Occupied", typeof(bool), typeof(UiMotion),
            new PropertyMetadata(false, OccupiedChanged));
    /// <summary>
    /// Keyed weakly by element; its values are only markers showing that the element's list entry
    /// and event hooks were already installed.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, object> OccupancyHooks = new();

    public static bool GetOccupied(DependencyObject element) => (bool)element.GetValue(OccupiedProperty);
    public static void SetOccupied(DependencyObject element, bool value) => element.SetValue(OccupiedProperty, value);

    private static void OccupiedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        // One element may transition 0 -> 1 -> 0 -> 1 through a busy operation.
        // Register hooks once and compare the stored value with the current
        // desired state rather than accumulating animation re-enable handlers.
        OccupancyHooks.GetValue(element, item =>
        {
            OccupiedElements.Add(new WeakReference<FrameworkElement>(item));
            item.Loaded += (_, _) => UpdateOccupied(item);
            // Unloading drops the pulse so an element off screen keeps no endless animation;
            // Loaded and IsVisibleChanged restart it through UpdateOccupied.
            item.Unloaded += (_, _) => item.BeginAnimation(UIElement.OpacityProperty, null);
            item.IsVisibleChanged += (_, _) => UpdateOccupied(item);
            return new object();
        });
        UpdateOccupied(element);
    }

    private static void UpdateOccupied(FrameworkElement element)
    {
        // Clearing first returns opacity to its base value, so unsetting Occupied, hiding the
        // element or reducing motion all end the pulse; it restarts only when motion is enabled
        // and the element is occupied, loaded and visible.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        if (!Enabled || !GetOccupied(element) || !element.IsLoaded || !element.IsVisible)
            return;
        // Opacity rises from 0.45 to 1 and falls back over 1.7 seconds, repeating until cleared.
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0.45, 1, TimeSpan.FromMilliseconds(850))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase()
            });
    }

    internal static bool Enabled => !ReduceMotion && SystemParameters.ClientAreaAnimation;

    public static readonly DependencyProperty InteractiveProperty =
        DependencyProperty.RegisterAttached("Interactive", typeof(bool), typeof(UiMotion),
            new PropertyMetadata(false, Changed));

    public static bool GetInteractive(DependencyObject element) => (bool)element.GetValue(InteractiveProperty);
    public static void SetInteractive(DependencyObject element, bool value) => element.SetValue(InteractiveProperty, value);

    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        // Only Buttons get press feedback; WPF calls this only when the value actually changes, so
        // handlers are never added twice, and switching off also resets any leftover shrink.
        if (sender is not Button button) return;
        if ((bool)e.NewValue)
        {
            button.PreviewMouseLeftButtonDown += Press;
            button.PreviewMouseLeftButtonUp += Release;
            // Leaving the button or losing mouse capture counts as a release, so a press dragged
            // off the button does not leave it shrunk.
            button.MouseLeave += Release;
            button.LostMouseCapture += Release;
            button.PreviewKeyDown += KeyDown;
            button.PreviewKeyUp += KeyUp;
            button.IsEnabledChanged += EnabledChanged;
        }
        else
        {
            button.PreviewMouseLeftButtonDown -= Press;
            button.PreviewMouseLeftButtonUp -= Release;
            button.MouseLeave -= Release;
            button.LostMouseCapture -= Release;
            button.PreviewKeyDown -= KeyDown;
            button.PreviewKeyUp -= KeyUp;
            button.IsEnabledChanged -= EnabledChanged;
            Animate(button, false);
        }
    }

    private static void Press(object sender, MouseButtonEventArgs e) => Animate((Button)sender, true);
    private static void Release(object sender, MouseEventArgs e) => Animate((Button)sender, false);
    private static void EnabledChanged(object sender, DependencyPropertyChangedEventArgs e) => Animate((Button)sender, false);

    private static void KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space) Animate((Button)sender, true);
    }

    private static void KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space) Animate((Button)sender, false);
    }

    private static void Animate(Button button, bool pressed)
    {
        // Buttons whose template has no element named Feedback get no visual response.
        if (button.Template?.FindName("Feedback", button) is not FrameworkElement target)
            return;
        // A missing or different render transform is replaced with a centred ScaleTransform, so
        // the shrink happens about the middle of the Feedback element.
        if (target.RenderTransform is not ScaleTransform scale)
        {
            scale = new ScaleTransform(1, 1);
            target.RenderTransformOrigin = new Point(.5, .5);
            target.RenderTransform = scale;
        }
        const double normalScale = 1;
        // Example: a pressed, enabled button with motion on goes to 0.975 over 80 ms and back to 1
        // over 140 ms; with motion off the target is always 1 with zero duration, snapping back
        // any leftover scale.
        var value = pressed && button.IsEnabled && Enabled ? .975 : normalScale;
        var duration = TimeSpan.FromMilliseconds(Enabled ? pressed ? 80 : 140 : 0);
        var animation = new DoubleAnimation(value, duration)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
    }

    public static void Reveal(UIElement element)
    {
        // Because the new animation uses FillBehavior.Stop, it drops off after 160 ms and the
        // local opacity of 1 set here remains; that value is also the whole result when motion is
        // disabled.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.Opacity = 1;
        if (!Enabled) return;
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(.35, 1, TimeSpan.FromMilliseconds(160))
            {
                FillBehavior = FillBehavior.Stop,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
    }
}
