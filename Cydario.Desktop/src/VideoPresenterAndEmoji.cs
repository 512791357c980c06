/*
 * Moves video frames onto the WPF dispatcher for painting, records the longest time a posted paint
 * waited, and builds emoji views. The presenter gives VideoFrameMailbox a callback that posts work
 * at the chosen priority, Input by default, unless dispatcher shutdown has started. EmojiGlyph
 * rebuilds its content whenever its name changes, choosing a custom image, a system glyph or plain
 * text, and wraps the result in a Viewbox.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

internal sealed class DispatcherVideoPresenter
{
    private readonly VideoFrameMailbox _mailbox;
    /// <summary>
    /// Kept in whole microseconds as a long so Interlocked can update it; 2500 reads back as 2.5
    /// ms.
    /// </summary>
    private long _maxDispatchWaitMicroseconds;

    public double MaxDispatchWaitMilliseconds
        => Interlocked.Read(ref _maxDispatchWaitMicroseconds) / 1000.0;

    public DispatcherVideoPresenter(Dispatcher dispatcher, Action<VideoFrame> paint,
        DispatcherPriority priority = DispatcherPriority.Input)
    {
        _mailbox = new VideoFrameMailbox(action =>
        {
            // Once shutdown has started, the work is dropped instead of posted.
            if (!dispatcher.HasShutdownStarted)
            {
                long queuedAt = Stopwatch.GetTimestamp();
                dispatcher.BeginInvoke(priority, new Action(() =>
                {
                    // Measured from posting to running; 1.2345 ms becomes 1234 µs after
                    // truncation.
                    long wait = (long)(Stopwatch.GetElapsedTime(queuedAt).TotalMilliseconds * 1000);
                    Interlocked.Exchange(ref _maxDispatchWaitMicroseconds,
                        Math.Max(Interlocked.Read(ref _maxDispatchWaitMicroseconds), wait));
                    action();
                }));
            }
        }, paint);
    }

    public void Submit(VideoFrame frame) => _mailbox.Submit(frame);
    public long Generation => _mailbox.Generation;
    public void Submit(VideoFrame frame, long generation) => _mailbox.Submit(frame, generation);
    public void Clear() => _mailbox.Clear();
}

public sealed class EmojiGlyph : System.Windows.Controls.ContentControl
{
    public string NameValue { get => (string)GetValue(NameValueProperty); set => SetValue(NameValueProperty, value); }
    public static readonly DependencyProperty NameValueProperty = DependencyProperty.Register(
        nameof(NameValue), typeof(string), typeof(EmojiGlyph),
        new PropertyMetadata("", (d, e) =>
        {
            var glyph = (EmojiGlyph)d;
            // Colons are trimmed from both ends, so ":smile:" looks up "smile"; the tooltip and
            // the fallbacks use the untrimmed name.
            string name = e.NewValue as string ?? ""; string key = name.Trim(':');
            System.Windows.FrameworkElement image;
            if (MediaStore.Emojis.TryGetValue(key, out var file))
            { image = new RemoteImage { File = file, Width = 22, Height = 22, ToolTip = name }; }
            else
            { image = (System.Windows.FrameworkElement?)NativeEmoji.Image(name, 22) ?? new System.Windows.Controls.TextBlock { Text = name, FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji"), FontSize = 16 }; }
            // The Viewbox scales the child up or down, capped at 72 by 72.
            glyph.Content = new System.Windows.Controls.Viewbox { Child = image, StretchDirection = StretchDirection.Both, MaxWidth = 72, MaxHeight = 72 };
        }));
}

public sealed record EmojiOption(string Value, string Label, bool Custom = false);
