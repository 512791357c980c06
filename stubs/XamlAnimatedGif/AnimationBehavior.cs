/*
 * Small working replacement for XamlAnimatedGif (not the real library), with only the members
 * RemoteImage calls. SetSourceStream decodes the GIF with WPF's GifBitmapDecoder and gives the
 * Image an Animator that draws the frames onto one canvas at their offsets, honours each frame's
 * disposal and waits its delay (/grctlext/Delay, in hundredths of a second) before the next. A
 * stream that does not decode is reported to the error handlers; a null stream stops and detaches
 * the animation and leaves the Image's Source to the caller.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace XamlAnimatedGif;

public delegate void AnimationErrorEventHandler(DependencyObject sender, AnimationErrorEventArgs e);

public sealed class AnimationErrorEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}

public static class AnimationBehavior
{
    private sealed class Settings
    {
        public bool AutoStart = true;
        public bool CacheFramesInMemory;
        public RepeatBehavior Repeat = new(1);
        public readonly List<AnimationErrorEventHandler> Errors = [];
        public Animator? Animator;
    }

    private static readonly ConditionalWeakTable<DependencyObject, Settings> States = new();

    private static Settings Of(DependencyObject target) => States.GetValue(target, _ => new Settings());

    public static void SetAutoStart(DependencyObject target, bool value) => Of(target).AutoStart = value;

    public static void SetCacheFramesInMemory(DependencyObject target, bool value) => Of(target).CacheFramesInMemory = value;

    public static void SetRepeatBehavior(DependencyObject target, RepeatBehavior value) => Of(target).Repeat = value;

    public static void AddErrorHandler(DependencyObject target, AnimationErrorEventHandler handler) => Of(target).Errors.Add(handler);

    public static Animator? GetAnimator(DependencyObject target) => States.TryGetValue(target, out var settings) ? settings.Animator : null;

    public static void SetSourceStream(DependencyObject target, Stream? stream)
    {
        var settings = Of(target);
        settings.Animator?.Stop();
        settings.Animator = null;
        if (stream is null || target is not Image image) return;
        try
        {
            settings.Animator = new Animator(image, stream, settings.Repeat, settings.CacheFramesInMemory);
            if (settings.AutoStart) settings.Animator.Play();
        }
        catch (Exception error) when (error is NotSupportedException or FileFormatException or IOException
            or ArgumentException or InvalidOperationException or OverflowException)
        {
            // Reported after this call returns, so a handler may set a new source at once.
            var handlers = settings.Errors.ToArray();
            image.Dispatcher.BeginInvoke(() =>
            {
                foreach (var handler in handlers) handler(image, new AnimationErrorEventArgs(error));
            });
        }
    }
}
