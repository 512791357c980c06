/*
 * The code-built UI kit that the settings pages, drawers, modals and dialogs are made from. Every
 * builder adds its control to the panel it is given (or returns it for the caller to place) and
 * takes its colours from the caller's hex literals or from the app's brushes (TextBrush,
 * MutedBrush, PrimaryButton, ...), looked up through Application.Current so the kit also works
 * before any main window exists. Buttons register their action in Actions, so the settings save
 * bar and automation can run the same action that a click runs.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Cydario.Core;

namespace Cydario.Desktop;

internal static class UiKit
{
    public const string Danger = "#F2A6A6";
    public const string Muted = "#949BA4";

    /// <summary>
    /// The action behind each button or tile, keyed weakly by the element so a closed panel does
    /// not keep its controls alive.
    /// </summary>
    public static readonly ActionTable Actions = new();

    internal sealed class ActionTable
    {
        private readonly ConditionalWeakTable<FrameworkElement, Func<Task>> _actions = new();

        public void Add(FrameworkElement element, Func<Task> action) => _actions.AddOrUpdate(element, action);

        public Func<Task> this[FrameworkElement element] { set => _actions.AddOrUpdate(element, value); }

        public bool TryGetValue(FrameworkElement element, out Func<Task> action) => _actions.TryGetValue(element, out action!);
    }

    /// <summary>A drop-down whose SelectedValue is the selected item itself, typed.</summary>
    internal sealed class SelectBox<T> : ComboBox where T : class
    {
        // Implicit styles are found by the element's own type, so the window's ComboBox style is
        // taken over explicitly.
        public SelectBox() => SetResourceReference(StyleProperty, typeof(ComboBox));

        public new T? SelectedValue
        {
            get => SelectedItem as T;
            set => SelectedItem = value;
        }

        /// <summary>The selected item, as SelectedValue reads it.</summary>
        public T? Selected => SelectedItem as T;
    }

    /// <summary>Runs the action registered for the element; an element without one does nothing.</summary>
    public static Task RunActionAsync(this FrameworkElement element)
        => Actions.TryGetValue(element, out var action) ? action() : Task.CompletedTask;

    static object? Resource(string key)
        => Application.Current?.TryFindResource(key) ?? Application.Current?.MainWindow?.TryFindResource(key);

    static Brush Themed(string key, string fallback) => Resource(key) as Brush ?? Brush(fallback);

    public static Brush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Wrapping text. Without a colour it uses the window's TextBrush.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, string? color = null, bool bold = false, Thickness? margin = null)
        => new()
        {
            Text = text,
            FontSize = size,
            Foreground = color is null ? Themed("TextBrush", "#F2F3F5") : Brush(color),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = margin ?? new Thickness(0, 0, 0, 4)
        };

    /// <summary>A muted caption above the control that follows it.</summary>
    public static void Label(Panel panel, string text)
        => panel.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = Themed("MutedBrush", Muted),
            FontSize = 12,
            Margin = new Thickness(0, 15, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

    public static void Heading(Panel panel, string title, string? subtitle = null)
    {
        panel.Children.Add(Text(title, 20, null, true, new Thickness(0, 0, 0, subtitle is null ? 12 : 4)));
        if (!string.IsNullOrEmpty(subtitle))
        {
            var description = Text(subtitle, 13, null, false, new Thickness(0, 0, 0, 14));
            description.Foreground = Themed("MutedBrush", "#B5BAC1");
            panel.Children.Add(description);
        }
    }

    /// <summary>A one-line section title without a description.</summary>
    public static TextBlock Section(string title) => Text(title, 16, null, true, new Thickness(0, 18, 0, 6));

    public static Button Button(Panel panel, string text, Action? click, bool primary = false)
    {
        var button = Button(text, click, primary);
        panel.Children.Add(button);
        return button;
    }

    public static Button Button(Panel panel, string text, Func<Task>? click, bool primary = false)
    {
        var button = Button(text, (Action?)null, primary);
        if (click is not null)
        {
            Actions.Add(button, click);
            button.Click += async (_, _) => await ((Application.Current.MainWindow as MainWindow)?.Safe(button.RunActionAsync, false) ?? button.RunActionAsync());
        }
        panel.Children.Add(button);
        return button;
    }

    /// <summary>A button the caller places itself.</summary>
    public static Button Button(string text, Action? click, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(0, 8, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        if (primary && Resource("PrimaryButton") is Style style) button.Style = style;
        if (click is not null)
        {
            Actions.Add(button, () => { click(); return Task.CompletedTask; });
            button.Click += (_, _) => click();
        }
        return button;
    }

    /// <summary>A button that runs the load again; used under a failed read.</summary>
    public static Button AddRetryButton(Panel panel, string text, Func<Task> retry) => Button(panel, text, retry);

    /// <summary>While busy the button is disabled and shows busyText; afterwards it shows text.</summary>
    public static void SetBusy(Button? button, bool busy, string busyText, string text)
    {
        if (button is null) return;
        button.IsEnabled = !busy;
        button.Content = busy ? busyText : text;
    }

    /// <summary>Lets the dispatcher run pending work (change handlers, layout) before continuing.</summary>
    public static async Task Yield() => await System.Windows.Threading.Dispatcher.Yield();

    /// <summary>Enables or disables every button inside the panel.</summary>
    public static void SetActionsEnabled(Panel panel, bool enabled)
    {
        foreach (var button in Descendants(panel).OfType<ButtonBase>()) button.IsEnabled = enabled;
    }

    static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var nested in Descendants(child)) yield return nested;
        }
    }

    public static TextBox Input(Panel panel, string label, string? value = "", int maxLength = 0, bool multiline = false)
    {
        Label(panel, label);
        var box = new TextBox
        {
            Text = value ?? "",
            MaxLength = maxLength,
            Padding = new Thickness(10, 8, 10, 8),
            Background = Brush("#1E1F22"),
            Foreground = Themed("TextBrush", "#F2F3F5"),
            BorderThickness = new Thickness(0)
        };
        if (multiline)
        {
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.MinHeight = 80;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        AutomationProperties.SetName(box, label);
        panel.Children.Add(box);
        return box;
    }

    public static SelectBox<T> Select<T>(Panel panel, string label, IEnumerable<T> items, T? selected) where T : class
    {
        Label(panel, label);
        var box = new SelectBox<T> { ItemsSource = items.ToList(), SelectedItem = selected };
        AutomationProperties.SetName(box, label);
        panel.Children.Add(box);
        return box;
    }

    /// <summary>Value choices (numbers); SelectedValue is the boxed value.</summary>
    public static ComboBox Select(Panel panel, string label, IEnumerable items, object? selected)
    {
        Label(panel, label);
        var box = new ComboBox { ItemsSource = items, SelectedItem = selected };
        AutomationProperties.SetName(box, label);
        panel.Children.Add(box);
        return box;
    }

    /// <summary>A list the user picks one or more entries from.</summary>
    public static ListBox Select<T>(Panel panel, string label, IEnumerable<T> items)
    {
        Label(panel, label);
        var list = new ListBox { ItemsSource = items.ToList(), MaxHeight = 260, Background = Brush("#1E1F22"), BorderThickness = new Thickness(0) };
        AutomationProperties.SetName(list, label);
        panel.Children.Add(list);
        return list;
    }

    /// <summary>Replaces the choices of a drop-down or list.</summary>
    public static void SetItems(ItemsControl box, IEnumerable items) => box.ItemsSource = items;

    /// <summary>Replaces a panel's children with the given elements.</summary>
    public static void SetItems(Panel panel, IEnumerable<object> items)
    {
        panel.Children.Clear();
        foreach (var item in items.OfType<UIElement>()) panel.Children.Add(item);
    }

    public static void SetVisibility(UIElement element, bool visible)
        => element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Without virtualization every row exists, so screen readers can reach the whole list.
    /// </summary>
    public static void VirtualizeAccessibleList(ListBox list, bool virtualize)
    {
        VirtualizingPanel.SetIsVirtualizing(list, virtualize);
        ScrollViewer.SetCanContentScroll(list, virtualize);
    }

    public static CheckBox Toggle(Panel panel, string label, bool value = false)
    {
        var toggle = new CheckBox
        {
            Content = label,
            IsChecked = value,
            Foreground = Themed("TextBrush", "#F2F3F5"),
            Margin = new Thickness(0, 10, 0, 0)
        };
        panel.Children.Add(toggle);
        return toggle;
    }

    /// <summary>A check box that reports each change straight to changed.</summary>
    public static CheckBox Check(string label, bool value, Action<bool> changed)
    {
        var check = new CheckBox { Content = label, IsChecked = value, Foreground = Themed("TextBrush", "#F2F3F5"), Margin = new Thickness(0, 10, 0, 0) };
        check.Checked += (_, _) => changed(true);
        check.Unchecked += (_, _) => changed(false);
        return check;
    }

    /// <summary>A rounded card around content; the caller adds it.</summary>
    public static Border Card(UIElement content, Thickness? margin = null)
        => new()
        {
            Child = content,
            Background = Themed("SurfaceBrush", "#2B2D31"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = margin ?? new Thickness(0, 0, 0, 8)
        };

    /// <summary>A card around content, added to panel, with padding pad.</summary>
    public static void Card(Panel panel, UIElement content, Thickness? pad = null)
    {
        var card = Card(content);
        if (pad is { } padding) card.Padding = padding;
        panel.Children.Add(card);
    }

    /// <summary>A sub-panel of parent, on an optional background.</summary>
    public static StackPanel Block(Panel parent, string? background = null)
    {
        var block = new StackPanel();
        parent.Children.Add(background is null
            ? block
            : new Border { Child = block, Background = Brush(background), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 0) });
        return block;
    }

    /// <summary>A titled card in parent; the returned panel holds its body.</summary>
    public static StackPanel Box(Panel parent, string title)
    {
        var box = new StackPanel();
        if (!string.IsNullOrEmpty(title)) box.Children.Add(Text(title, 15, null, true));
        parent.Children.Add(Card(box));
        return box;
    }

    /// <summary>A log row: title, a muted detail line and a preview; the full content is the tooltip.</summary>
    public static void Row(Panel panel, string title, string detail, string? preview, string? content = null)
    {
        var row = new StackPanel();
        row.Children.Add(Text(title, 14, null, true));
        row.Children.Add(Text(detail, 12, Muted));
        if (!string.IsNullOrEmpty(preview))
        {
            var text = Text(preview, 13, "#DBDEE1");
            text.MaxHeight = 60;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(text);
        }
        var card = Card(row);
        if (!string.IsNullOrEmpty(content)) card.ToolTip = content;
        panel.Children.Add(card);
    }

    public static ScrollViewer Scroll(UIElement content)
        => new()
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

    /// <summary>
    /// Shows the failure as user text at the end of the panel, replacing an error shown there
    /// before.
    /// </summary>
    public static void ShowError(Panel panel, Exception error, string? title = null)
        => ShowError(panel, title is null ? UserError.Format(error) : UserError.ForAction(title, error));

    public static void ShowError(Panel panel, string message)
    {
        foreach (var old in panel.Children.OfType<TextBlock>().Where(t => ReferenceEquals(t.Tag, ErrorTag)).ToArray())
            panel.Children.Remove(old);
        var text = Text(message, 13, Danger, false, new Thickness(0, 10, 0, 0));
        text.Tag = ErrorTag;
        panel.Children.Add(text);
    }

    static readonly object ErrorTag = "cydario-form-error";

    /// <summary>Closes the modal or surface that holds panel.</summary>
    public static void Close(FrameworkElement panel)
    {
        for (DependencyObject? node = panel; node is not null; node = LogicalTreeHelper.GetParent(node) ?? VisualTreeHelper.GetParent(node))
        {
            if (node is FixedSurface surface) { surface.Close(); return; }
        }
        (Window.GetWindow(panel) as MainWindow)?.CloseModalOf(panel);
    }

    /// <summary>Force-closes every surface in host and the window's modal.</summary>
    public static void CloseAll(Panel host)
    {
        foreach (var surface in host.Children.OfType<FixedSurface>().ToArray()) surface.ForceClose();
        (Window.GetWindow(host) as MainWindow)?.CloseModalOf(null);
    }
}
