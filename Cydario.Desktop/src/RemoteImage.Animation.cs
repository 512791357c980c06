/*
 * Plays GIF animations on RemoteImage through XamlAnimatedGif's AnimationBehavior, with limits on
 * file bytes, pixel count and the number of animations across all instances. PrepareAnimationAsync
 * fetches the bytes, checks the GIF header and stored dimensions, and swaps in a stream while
 * keeping the current static Source as a poster. A 250 ms timer then runs UpdateAnimationPlayback,
 * which either keeps playing or calls ReleaseAnimation. ReleaseAnimation disposes the stream,
 * restores the poster, returns the shared slot and bumps _animationGeneration, which makes
 * in-flight preparations give up. Hover, focus and window-state handlers re-check or restart this
 * cycle.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Cydario.Core;
using XamlAnimatedGif;

namespace Cydario.Desktop;

public sealed partial class RemoteImage
{
    private const int MaxAnimatedGifBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Example: 1920 by 1080 is 2,073,600 pixels and passes; 2000 by 1100 is 2,200,000 and does
    /// not.
    /// </summary>
    private const int MaxAnimatedPixels = 2 * 1024 * 1024;
    private const int MaxAnimations = 8;
    /// <summary>
    /// Shared across instances; it changes only together with _animationSlot, so each instance
    /// returns at most one slot.
    /// </summary>
    private static int _activeAnimations;
    private MemoryStream? _animationStream;
    private ImageSource? _animationPoster;
    /// <summary>
    /// Tick count when the animation started; it limits banners to their first 5000 ms of playback
    /// without hover.
    /// </summary>
    private long _animationAppeared;
    private bool _animationSlot;
    private int _animationGeneration;
    /// <summary>
    /// Stored so that Unloaded unsubscribes from the same window it subscribed to.
    /// </summary>
    private Window? _animationWindow;

    private void InitializeAnimation()
    {
        Loaded += (_, _) =>
        {
            _animationWindow = Window.GetWindow(this);
            if (_animationWindow is not null) _animationWindow.StateChanged += AnimationWindowStateChanged;
        };
        Unloaded += (_, _) =>
        {
            if (_animationWindow is not null) _animationWindow.StateChanged -= AnimationWindowStateChanged;
            _animationWindow = null;
        };
        // With AutoStart off, playback begins only through the Play call in
        // UpdateAnimationPlayback.
        AnimationBehavior.SetAutoStart(this, false);
        AnimationBehavior.SetCacheFramesInMemory(this, false);
        AnimationBehavior.SetRepeatBehavior(this, System.Windows.Media.Animation.RepeatBehavior.Forever);
        AnimationBehavior.AddErrorHandler(this, (_, _) => ReleaseAnimation());
        _animationTimer.Tick += (_, _) => UpdateAnimationPlayback();
        MouseEnter += (_, _) =>
        {
            // With no stream yet, a refresh may prepare one; otherwise the current playback is
            // re-evaluated.
            if (_animationStream is null) ScheduleRefresh();
            else UpdateAnimationPlayback();
        };
        MouseLeave += (_, _) => UpdateAnimationPlayback();
        GotKeyboardFocus += (_, _) =>
        {
            if (_animationStream is null) ScheduleRefresh();
            else UpdateAnimationPlayback();
        };
        LostKeyboardFocus += (_, _) => UpdateAnimationPlayback();
    }

    private void AnimationWindowStateChanged(object? sender, EventArgs args)
    {
        if (_animationWindow?.WindowState == WindowState.Minimized) ReleaseAnimation();
        else ScheduleRefresh();
    }

    private async Task PrepareAnimationAsync(JsonNode? file, Func<bool> current)
    {
        if (file is null || MediaStore.ReduceMotion || !SystemParameters.ClientAreaAnimation) return;
        // Owned images other than banners animate only while hovered or focused.
        if (OwnerId > 0 && ImageSlot != "banner" && !IsMouseOver && !IsKeyboardFocusWithin) return;
        if (!Json.Str(file["originalName"], Json.Str(file["name"])).EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
            || MediaStore.FileUri(file) is not { } uri) return;
        // Any ReleaseAnimation during the await bumps the generation, and this mismatch drops the
        // result.
        int generation = ++_animationGeneration;
        byte[] bytes = await MediaStore.ImageBytesAsync(uri);
        // Loaded GIF frames remain live outside the bounded image cache, so reject stale
        // requests and malformed logical-screen descriptors.
        if (generation != _animationGeneration || !current() ||
            bytes.Length is < 10 or > MaxAnimatedGifBytes) return;
        if (!bytes.AsSpan(0, 6).SequenceEqual("GIF89a"u8) && !bytes.AsSpan(0, 6).SequenceEqual("GIF87a"u8)) return;
        // Logical-screen width and height are little-endian; for example, bytes 0x40 0x01 give
        // 320.
        int width = bytes[6] | (bytes[7] << 8);
        int height = bytes[8] | (bytes[9] << 8);
        if (width == 0 || height == 0 || (long)width * height > MaxAnimatedPixels) return;
        if (_activeAnimations >= MaxAnimations) return;
        // Releasing first puts the previous poster back, so the captured poster is a static image.
        ReleaseAnimation();
        _animationPoster = Source;
        _animationStream = new MemoryStream(bytes, writable: false);
        _animationSlot = true;
        _activeAnimations++;
        _animationAppeared = Environment.TickCount64;
        AnimationBehavior.SetSourceStream(this, _animationStream);
        _animationTimer.Start();
    }

    private void UpdateAnimationPlayback()
    {
        if (_animationStream is null) return;
        if (!InViewport() || Window.GetWindow(this)?.WindowState == WindowState.Minimized ||
            MediaStore.ReduceMotion) { ReleaseAnimation(); return; }
        // Browsing lists should not run every visible GIF forever.
        bool active = OwnerId <= 0 || IsMouseOver || IsKeyboardFocusWithin ||
            (ImageSlot == "banner" && Environment.TickCount64 - _animationAppeared < 5000);
        // Example: a banner with no hover stays active until 5000 ms after _animationAppeared,
        // then it is released.
        if (!active) { ReleaseAnimation(); return; }
        if (AnimationBehavior.GetAnimator(this) is { } animator)
        {
            // The animator can be null before XamlAnimatedGif has loaded the stream.
            if (animator.IsPaused) animator.Play();
        }
    }

    private void ReleaseAnimation()
    {
        _animationGeneration++;
        _animationTimer.Stop();
        if (_animationStream is not null)
        {
            AnimationBehavior.SetSourceStream(this, null);
            _animationStream.Dispose();
            _animationStream = null;
            // Puts the static image back after the animated source has been detached.
            Source = _animationPoster;
        }
        _animationPoster = null;
        // The shared count is decremented only if this instance took a slot.
        if (!_animationSlot) return;
        _animationSlot = false;
        _activeAnimations--;
    }
}
