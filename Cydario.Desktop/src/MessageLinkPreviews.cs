/*
 * A WPF panel that shows one clickable card per link preview of the MessageItem in its
 * DataContext. It shows nothing when the panel is not attached to a workspace window or the
 * message's spoiler state says its content is not current. Loading finds the owning MainWindow and
 * subscribes to its spoiler-display change event. Unloading unsubscribes and clears the cards, so
 * the window keeps no handler pointing at a detached panel. Refresh is the only place cards are
 * built, and each card's click handler rechecks the same conditions before asking the owner to
 * open the address.
 */
using System.Text.Json.Nodes;
using System;
using HtmlAgilityPack;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Automation;

namespace Cydario.Desktop;

public sealed class MessageLinkPreviews : StackPanel
{
    /// <summary>
    /// Set only between Loaded and Unloaded; Refresh treats null as show nothing.
    /// </summary>
    private MainWindow? _owner;
    /// <summary>
    /// The message the current cards were built from, or null when none are shown. It is compared
    /// by reference to skip redundant rebuilds.
    /// </summary>
    private MessageItem? _renderedMessage;

    public MessageLinkPreviews()
    {
        Visibility = Visibility.Collapsed;
        Loaded += (_, _) =>
        {
            _owner = MainWindow.FindWorkspaceOwner(this);
            if (_owner is not null)
            {
                _owner.SpoilerDisplayChanged += Refresh;
            }
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            if (_owner is not null)
            {
                _owner.SpoilerDisplayChanged -= Refresh;
            }
            _owner = null;
            Refresh(true);
        };
        DataContextChanged += (_, _) =>
        {
            // Before Loaded, _owner is null and Refresh would show nothing anyway; Loaded performs
            // the first build.
            if (IsLoaded) Refresh();
        };
    }

    private void Refresh(bool conceal = false)
    {
        // A missing SpoilerCurrent delegate counts as showing. The conceal flag forces null, so
        // unloading clears every card.
        var message = !conceal && _owner is not null
            && DataContext is MessageItem rendered
            && (rendered.SpoilerCurrent?.Invoke() ?? true)
            ? rendered : null;
        // Rebuilds happen only when the resolved message object changes. A spoiler event that
        // keeps the same message shown costs nothing, and changes inside the same MessageItem
        // object leave the existing cards in place.
        if (ReferenceEquals(message, _renderedMessage)) return;
        _renderedMessage = message;
        Children.Clear();
        if (message is not null)
        {
            foreach (var preview in MessageLinkPreview.From(message))
            {
                Children.Add(CreateCard(message, preview));
            }
        }
        Visibility = Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private Button CreateCard(MessageItem message, MessageLinkPreview preview)
    {
        var site = new DockPanel();
        var siteIcon = Icon("link-preview-globe", 14);
        siteIcon.Margin = new Thickness(0, 0, 6, 0);
        site.Children.Add(siteIcon);
        var exit = Icon("external-link", 13);
        exit.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(exit, Dock.Right);
        site.Children.Add(exit);
        site.Children.Add(Label(preview.Site, 12, "MutedBrush"));

        // The text is not hit-testable, so a click anywhere on the card reaches the button.
        var text = new StackPanel { IsHitTestVisible = false };
        text.Children.Add(site);
        var title = Label(preview.Title, 14, "TextBrush", true);
        title.FontWeight = FontWeights.SemiBold;
        text.Children.Add(title);
        if (preview.Description.Length > 0)
        {
            text.Children.Add(Label(preview.Description, 14, "MutedBrush", true));
        }
        var host = Label(preview.Host, 12, "MutedBrush");
        host.Margin = new Thickness(0, 4, 0, 0);
        text.Children.Add(host);

        var button = new Button
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 9, 12, 10),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 5, 0, 0),
            MaxWidth = 512,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            ToolTip = preview.Url.AbsoluteUri
        };
        if (preview.Images.Length > 0)
        {
            var panel = new DockPanel();
            var visual = new LinkPreviewArtwork(preview.Images);
            DockPanel.SetDock(visual, Dock.Left);
            panel.Children.Add(visual);
            // With artwork, the button's padding moves onto the text column and the button's own
            // padding is zeroed. The image then sits flush against the card edge while the text
            // keeps its inset.
            text.Margin = button.Padding;
            panel.Children.Add(text);
            button.Padding = new Thickness(0);
            button.Content = panel;
        }
        else
        {
            button.Content = text;
        }
        button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "PanelBrush");
        button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "LineBrush");
        // Screen readers announce the title together with the host, such as "Docs, example.org".
        AutomationProperties.SetName(button, preview.Title + ", " + preview.Host);
        button.Click += async (_, args) =>
        {
            // Marking the event handled stops the routed Click from reaching handlers higher in
            // the tree.
            args.Handled = true;
            // The card can outlive its context between build and click. The handler therefore
            // requires the card to still be shown in this panel for the same message, with that
            // message not being edited and its spoiler content still current, before opening.
            if (button.IsLoaded && button.IsVisible
                && ReferenceEquals(button.Parent, this)
                && ReferenceEquals(DataContext, message)
                && !message.Editing
                && (message.SpoilerCurrent?.Invoke() ?? true))
            {
                if (_owner is not null)
                    await _owner.OpenMessageUrlAsync(preview.Url);
            }
        };
        return button;
    }

    private static VoiceIcon Icon(string kind, double size)
    {
        var icon = new VoiceIcon
        {
            Kind = kind,
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "MutedBrush");
        return icon;
    }

    private static TextBlock Label(string value, double size, string brush, bool wrap = false)
    {
        var text = new TextBlock
        {
            Text = value,
            FontSize = size,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Wrapped labels get fixed 20-unit lines under a 40-unit cap, which limits titles and
        // descriptions to two lines, with ellipsis trimming on overflow.
        if (wrap)
        {
            text.Margin = new Thickness(0, 3, 0, 0);
            text.TextWrapping = TextWrapping.Wrap;
            text.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            text.LineHeight = 20;
            text.MaxHeight = 40;
        }
        text.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return text;
    }
}
