/*
 * A window-like surface drawn inside the main window: a framed card with a title, optional header
 * actions and a close button, hosted in MainWindow's fixed-surface layer, where the window keeps
 * the stack (only the top surface is enabled, a scrim lies under it). It offers the Window calls
 * the screens use: Show, ShowDialog (which blocks in a nested dispatcher frame until
 * DialogResult is set or the surface closes), Hide, Activate, Close and Closed. The close button
 * and Escape run the close callback the creator gives; Close and ForceClose close at once. With
 * no visible main window (an alert at start-up) the same surface shows itself as a plain owned
 * WPF Window instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cydario.Desktop;

internal sealed class FixedSurface : Border
{
    private readonly MainWindow? _host;
    private readonly Action _close;
    private readonly double _width;
    private readonly double _height;
    private readonly DockPanel _header;
    private readonly TextBlock _title;
    private readonly ContentControl _headerActions = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _body = new();
    private Window? _window;
    private DispatcherFrame? _frame;
    private bool? _dialogResult;
    private bool _closed;
    private bool _modal;
    private SizeToContent _sizeToContent;

    public FixedSurface(MainWindow? host, string title, FrameworkElement content, double width, double height, Action close)
    {
        _host = host;
        _close = close;
        _width = width;
        _height = height;
        Width = width;
        Height = height;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        Background = Brush("PanelBrush", "#313338");
        BorderBrush = UiKit.Brush("#42454C");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(12);
        Focusable = true;
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(this, KeyboardNavigationMode.Cycle);
        _title = UiKit.Text(title, 16, null, true, new Thickness(0));
        _title.VerticalAlignment = VerticalAlignment.Center;
        var closeButton = new Button { Content = "×", FontSize = 20, Padding = new Thickness(8, 0, 8, 0), ToolTip = Cydario.Core.Localization.T("关闭（Esc）") };
        if (Application.Current?.TryFindResource("QuietButton") is Style quiet) closeButton.Style = quiet;
        closeButton.Click += (_, _) => _close();
        DockPanel.SetDock(closeButton, Dock.Right);
        DockPanel.SetDock(_headerActions, Dock.Right);
        _header = new DockPanel { Margin = new Thickness(20, 12, 12, 4) };
        _header.Children.Add(closeButton);
        _header.Children.Add(_headerActions);
        _header.Children.Add(_title);
        DockPanel.SetDock(_header, Dock.Top);
        var layout = new DockPanel();
        layout.Children.Add(_header);
        layout.Children.Add(_body);
        Child = layout;
        Content = content;
        System.Windows.Automation.AutomationProperties.SetName(this, title);
    }

    public event EventHandler? Closed;

    public string Title
    {
        get => _title.Text;
        set
        {
            _title.Text = value;
            System.Windows.Automation.AutomationProperties.SetName(this, value);
            if (_window is not null) _window.Title = value;
        }
    }

    public object? Content
    {
        get => _body.Content;
        set => _body.Content = value;
    }

    public FrameworkElement? HeaderActions
    {
        get => _headerActions.Content as FrameworkElement;
        set => _headerActions.Content = value;
    }

    /// <summary>With SizeToContent.Height the surface is as tall as its content, up to the layer.</summary>
    public SizeToContent SizeToContent
    {
        get => _sizeToContent;
        set
        {
            _sizeToContent = value;
            Height = value is SizeToContent.Height or SizeToContent.WidthAndHeight ? double.NaN : _height;
            if (_window is not null) _window.SizeToContent = value;
        }
    }

    /// <summary>The window that owns the surface when it shows as a window of its own.</summary>
    public Window? Owner { get; set; }

    /// <summary>An opaque value that tells which caller opened the surface.</summary>
    public object? OwnerValue { get; set; }

    public bool IsActive => _window is not null
        ? _window.IsActive
        : _host is not null && _host.IsActive && ReferenceEquals(_host.TopFixedSurface, this);

    /// <summary>Setting a result closes the surface; ShowDialog then returns it.</summary>
    public bool? DialogResult
    {
        get => _dialogResult;
        set
        {
            _dialogResult = value;
            if (_window is not null)
            {
                if (_modal) _window.DialogResult = value;
                else _window.Close();
                return;
            }
            Close();
        }
    }

    private bool Hosted => _window is null && _host is { IsVisible: true };

    public void Show()
    {
        if (_closed) return;
        if (!Hosted)
        {
            EnsureWindow().Show();
            return;
        }
        Visibility = Visibility.Visible;
        _host!.AttachFixedSurface(this);
    }

    public bool? ShowDialog()
    {
        if (_closed) return _dialogResult;
        // While another fixed dialog holds the window, this one could not go above it, so it
        // shows as a modal window of its own instead.
        if (!Hosted || !_host!.BeginFixedDialog(this))
        {
            _modal = true;
            EnsureWindow().ShowDialog();
            return _dialogResult;
        }
        Show();
        if (!_closed)
        {
            _frame = new DispatcherFrame();
            Dispatcher.PushFrame(_frame);
            _frame = null;
        }
        _host.EndFixedDialog(this);
        return _dialogResult;
    }

    public void Hide()
    {
        if (_window is not null) { _window.Hide(); return; }
        Visibility = Visibility.Collapsed;
        _host?.ReconcileFixedSurfaceStack();
    }

    public void Activate()
    {
        if (_window is not null) { _window.Activate(); return; }
        if (_host is null || _closed) return;
        _host.RaiseFixedSurface(this);
        _host.Activate();
        Focus();
    }

    /// <summary>
    /// Escape from the window: an open drop-down inside closes first, otherwise the close
    /// callback runs as if the close button were pressed.
    /// </summary>
    public void DismissTopChoiceOrClose()
    {
        foreach (var box in MainWindow.VisualDescendants(this).OfType<ComboBox>())
            if (box.IsDropDownOpen) { box.IsDropDownOpen = false; return; }
        _close();
    }

    public void Close()
    {
        if (_closed) return;
        if (_window is not null) { _window.Close(); return; }
        Closing();
    }

    /// <summary>Closes at once, whatever state the surface is in.</summary>
    public void ForceClose() => Close();

    private void Closing()
    {
        _closed = true;
        if (_frame is not null) _frame.Continue = false;
        if (_window is null) _host?.RemoveFixedSurface(this);
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private Window EnsureWindow()
    {
        if (_window is not null) return _window;
        _header.Visibility = Visibility.Collapsed;
        BorderThickness = new Thickness(0);
        CornerRadius = new CornerRadius(0);
        Width = Height = double.NaN;
        var owner = Owner is { IsVisible: true } ? Owner
            : Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? (Application.Current?.MainWindow is { IsVisible: true } main ? main : null);
        _window = new Window
        {
            Title = Title,
            Content = this,
            Width = _width,
            Height = _height,
            SizeToContent = _sizeToContent,
            Background = Background,
            ShowInTaskbar = owner is null,
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        _window.Closed += (_, _) => Closing();
        return _window;
    }

    private static Brush Brush(string key, string fallback)
        => Application.Current?.TryFindResource(key) as Brush ?? UiKit.Brush(fallback);
}
