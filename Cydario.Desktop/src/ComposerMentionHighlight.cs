/*
 * Paints translucent rounded boxes behind mention text in a TextBox, using an adorner that sits
 * above the editor. Bind attaches the adorner lazily once the editor is loaded and an adorner
 * layer exists. It removes the adorner on unload and redraws on resize, scroll, or when the caller
 * invokes the returned callback. OnRender asks the mention source for its current list on every
 * pass. It checks each entry against the live text and measures the entry character by character,
 * so entries that no longer match are simply not drawn.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Cydario.Core;

namespace Cydario.Desktop;

/// <summary>在多行输入区的文字层绘制提及高亮色块，覆盖括号与正文。</summary>
/// <remarks>
/// 装饰层不是命中测试对象，指针输入与鼠标定位不经过它。
/// </remarks>
internal sealed class ComposerMentionHighlight : Adorner
{
    /// <summary>
    /// Bound through a dynamic resource reference to the accent brush; AffectsRender makes a theme
    /// brush change trigger a redraw without any caller action.
    /// </summary>
    private static readonly DependencyProperty AccentProperty = DependencyProperty.Register(
        "Accent", typeof(Brush), typeof(ComposerMentionHighlight),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    private readonly TextBox _editor;
    /// <summary>
    /// Queried on every render, so the caller owns the mention list and only needs to request a
    /// redraw after changing it.
    /// </summary>
    private readonly Func<ComposerMention[]> _mentions;

    private ComposerMentionHighlight(TextBox editor, Func<ComposerMention[]> mentions)
        : base(editor)
    {
        _editor = editor;
        _mentions = mentions;
        // Clicks and caret placement must reach the TextBox underneath rather than stop at the
        // overlay.
        IsHitTestVisible = false;
        SetResourceReference(AccentProperty, "AccentBrush");
    }

    /// <summary>编辑框加载后挂载装饰层；返回“重绘高亮”的可选回调。</summary>
    internal static Action Bind(TextBox editor, Func<ComposerMention[]> mentions)
    {
        // Shared by the three closures below; they stay null until the first successful Refresh
        // after the editor loads, and are null again after unload.
        AdornerLayer? layer = null;
        ComposerMentionHighlight? highlight = null;

        void Refresh()
        {
            if (!editor.IsLoaded)
                return;
            // The adorner layer may not exist before the editor is in a loaded visual tree, so
            // creation is retried on each Refresh until GetAdornerLayer returns one.
            if (highlight == null)
            {
                var owner = AdornerLayer.GetAdornerLayer(editor);
                if (owner == null)
                    return;
                layer = owner;
                highlight = new ComposerMentionHighlight(editor, mentions);
                layer.Add(highlight);
            }
            highlight?.InvalidateVisual();
        }

        editor.Loaded += (_, _) => Refresh();
        // Removing and clearing the adorner lets a later Loaded event, such as after the editor is
        // re-parented, attach a fresh one to whatever layer it then belongs to.
        editor.Unloaded += (_, _) =>
        {
            if (highlight != null)
                layer?.Remove(highlight);
            layer = null;
            highlight = null;
        };
        editor.SizeChanged += (_, _) => Refresh();
        // handledEventsToo keeps redraws coming when the inner scroll viewer's event has already
        // been marked handled, so highlights follow the text as it scrolls.
        editor.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((_, _) => Refresh()), handledEventsToo: true);
        // Covers an editor that is already loaded when Bind is called, since its Loaded event will
        // not fire again.
        Refresh();
        return Refresh;
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        // With no visible editor, no text or no width there is nothing to highlight; returning
        // here also happens before PushClip, so no Pop is needed.
        if (!_editor.IsVisible || _editor.Text.Length == 0 || _editor.RenderSize.Width < 1)
            return;

        var highlightColor = (GetValue(AccentProperty) as SolidColorBrush)?.Color
            ?? Color.FromRgb(0x66, 0x73, 0xC8);
        // Alpha 43 of 255 keeps the accent faint enough for the text drawn over it to stay
        // readable.
        var background = new SolidColorBrush(Color.FromArgb(43, highlightColor.R, highlightColor.G, highlightColor.B));
        background.Freeze();

        // Starts as the editor's full bounds and is narrowed to the content host below, so boxes
        // for text scrolled out of view don't paint over the border or padding.
        var clip = new Rect(_editor.RenderSize);

        void Draw(Rect box)
        {
            if (box.IsEmpty || !box.IntersectsWith(clip))
                return;
            drawing.DrawRoundedRectangle(background, null, box, 3, 3);
        }

        if (_editor.Template?.FindName("PART_ContentHost", _editor) is ScrollViewer viewport)
        {
            var visible = viewport.TranslatePoint(new Point(), _editor);
            clip.Intersect(new Rect(visible, new Size(
                Math.Max(0, viewport.ActualWidth),
                Math.Max(0, viewport.ActualHeight))));
        }
        if (clip.IsEmpty)
            return;
        drawing.PushClip(new RectangleGeometry(clip));

        var text = _editor.Text;
        // Each mention must still lie inside the text and read exactly its label there; otherwise
        // it is skipped. For example, in "hi @Ann" a mention with Start 3, Length 4 and Label
        // "@Ann" is drawn, but becomes stale once an edit shifts the text. Comparing Start with
        // text.Length - Length avoids the overflow Start + Length could hit.
        foreach (var mention in _mentions())
        {
            if (mention.Start < 0
                || mention.Length <= 0
                || mention.Start > text.Length - mention.Length
                || !text.AsSpan(mention.Start, mention.Length).SequenceEqual(mention.Label.AsSpan()))
            {
                continue;
            }
            var box = Rect.Empty;
            // Boxes are built one character at a time, from the leading and trailing edges, so a
            // mention wrapped across lines gets one box per line.
            for (var i = mention.Start; i < mention.Start + mention.Length; i++)
            {
                var start = _editor.GetRectFromCharacterIndex(i);
                var end = _editor.GetRectFromCharacterIndex(i, trailingEdge: true);
                // Edges on different lines mark a character at a wrap point, and under a quarter
                // pixel of width marks a zero-width character such as a line break; neither adds
                // to a box.
                if (start.IsEmpty || end.IsEmpty || Math.Abs(start.Y - end.Y) > 1)
                    continue;
                var width = Math.Abs(start.X - end.X);
                if (width < 0.25 || start.Height <= 0)
                    continue;
                var rect = new Rect(Math.Min(start.X, end.X), start.Y, width, start.Height);
                // A character more than 1 px off the current line, or more than 2 px away
                // horizontally, ends the current run. For example, the first half of a wrapped
                // mention is drawn and a new box starts on the next line.
                if (!box.IsEmpty
                    && (Math.Abs(box.Y - rect.Y) > 1 || rect.Left > box.Right + 2 || rect.Right < box.Left - 2))
                {
                    Draw(box);
                    box = Rect.Empty;
                }
                box.Union(rect);
            }
            Draw(box);
        }
        // Balances the PushClip above; every earlier return happens before the push.
        drawing.Pop();
    }
}
