/*
 * Starts the main window and ends it. The constructor loads the settings, creates what the
 * readonly fields hold (timers, message caches, history and the fixed-surface layer), builds the
 * controls from MainWindow.xaml, applies the saved theme, binds the controls to the view model and
 * runs each part's initialiser; hotkeys wait for the window handle. Once loaded, the window takes the startup intents App holds
 * and resumes a remembered sign-in behind the startup panel, or shows the login panel. The tray
 * icon keeps the app reachable while the window is hidden. Closing hides the window to the tray
 * when MinimizeToTray is set; a real exit leaves voice and disposes the connection first, then
 * lets the window close.
 */
using System.ComponentModel;
using System.IO;
using Cydario.Core;
using WinForms = System.Windows.Forms;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Set while the window is really closing, so a connection failure raised by the teardown
    /// starts no reconnect.
    /// </summary>
    private bool _userClosing;

    public MainWindow()
    {
        _settings = Settings.Load();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += UiTimer_Tick;
        _timer.Tick += MarkRead_Tick;
        _messageHoldTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _callRingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _draftSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _inputTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        _readTalkKey = key => (GetAsyncKeyState(key) & 0x8000) != 0;
        _talkClock = () => Environment.TickCount64;
        _messagePages = new MessagePageCache();
        _diskMessagePages = new MessagePageDiskCache(Path.Combine(Settings.DataDirectory, "cache", "messages"));
        _sendAttempts = new MessageSendAttempts(Path.Combine(Settings.DataDirectory, "pending-sends"));
        _messageChanges = new MessageChangeJournal();
        _channelHistory = new ChannelHistory();
        _pollReadBudget = new PollReadBudget();
        _fixedSurfaceLayer = new Grid();
        _fixedSurfaceScrim = new Border { Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)), Visibility = Visibility.Collapsed };
        InitializeComponent();
        Width = _settings.WindowWidth;
        Height = _settings.WindowHeight;
        if (_settings.WindowMaximized) WindowState = WindowState.Maximized;
        ThemePalette.Apply(_settings.Theme);
        DataContext = _vm;
        _vm.Messages.CollectionChanged += Messages_CollectionChanged;
        InitializeWorkspace();
        InitializeMainShell();
        InitializeFloatingSurfaces();
        InitializeUpdates();
        InitializeSocial();
        InitializeTray();
        // RegisterHotKey needs the window handle, which exists from SourceInitialized on.
        SourceInitialized += (_, _) => InitializeHotkeys();
        Loaded += Window_Loaded;
        Closing += Window_Closing;
        _timer.Start();
    }

    /// <summary>
    /// Runs once. App's held intents are taken first, so they wait for the sign-in that follows;
    /// a remembered token for the saved identity is resumed while the startup panel shows.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Loaded -= Window_Loaded;
        var app = (App)Application.Current;
        if (app.TakeInitialLinkRejection())
            LoginError.Text = Localization.T("此链接不属于当前登录服务，请在对应服务中打开。");
        if (app.TakeInitialEventIntent() is { } eventId) await ReceiveNativeEventIntentAsync(eventId);
        if (app.TakeInitialLinkIntent() is { } link) await ReceiveNativeLinkIntentAsync(link);
        IdentityBox.Text = _settings.Identity;
        RememberBox.IsChecked = _settings.RememberLogin;
        UpdateRememberedLogin();
        if (RememberedLoginButton.Visibility == Visibility.Visible)
        {
            StartupMessage.Text = Localization.T("恢复上次登录");
            await ResumeRememberedLoginAsync();
        }
        StartupPanel.Visibility = Visibility.Collapsed;
        if (Workspace.Visibility != Visibility.Visible)
        {
            LoginPanel.Visibility = Visibility.Visible;
            if (IdentityBox.Text.Length == 0) IdentityBox.Focus(); else PasswordBox.Focus();
        }
    }

    /// <summary>
    /// Signs in with the typed account through LoginAsync. Each step LoginAsync reports names
    /// the failure, which shows under the fields.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var step = Localization.T("验证登录信息");
        LoginError.Text = "";
        try
        {
            await LoginAsync(null, operation => step = operation);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            AppLog.Write("login", step + ": " + error);
            LoginError.Text = UserError.ForAction(step, error);
        }
    }

    /// <summary>
    /// The tray icon opens the window on a left click and carries mute, deafen and exit. Its
    /// icon and text follow the voice and unread state through RefreshTrayStatus.
    /// </summary>
    private void InitializeTray()
    {
        if (Environment.ProcessPath is { } path) _trayBaseIcon = System.Drawing.Icon.ExtractAssociatedIcon(path);
        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem(Localization.T("打开"), null, (_, _) => RestoreWindow()));
        _trayMuteItem = new ToolStripMenuItem(Localization.T("静音"), null, async (_, _) => await ToggleMuteAsync()) { Enabled = false };
        _trayDeafenItem = new ToolStripMenuItem(Localization.T("关闭耳机"), null, async (_, _) => await ToggleDeafenAsync()) { Enabled = false };
        menu.Items.Add(_trayMuteItem);
        menu.Items.Add(_trayDeafenItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(Localization.T("退出 Cydario"), null, (_, _) => { _exit = true; Close(); }));
        _tray = new WinForms.NotifyIcon { Text = "Cydario", ContextMenuStrip = menu };
        _tray.MouseClick += (_, click) => { if (click.Button == WinForms.MouseButtons.Left) RestoreWindow(); };
        _tray.BalloonTipClicked += (_, _) => ActivateTrayNotification();
        RefreshTrayStatus(true);
        _tray.Visible = true;
    }

    private void RestoreWindow()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The first close asked for by the user hides the window when MinimizeToTray is set. A real
    /// exit is cancelled once to leave voice and dispose the connection, in LogoutAsync's order,
    /// and then closes the window again with _closeReady set.
    /// </summary>
    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_closeReady) return;
        e.Cancel = true;
        if (!_exit && _settings.MinimizeToTray && _tray is not null)
        {
            Hide();
            return;
        }
        if (_userClosing) return;
        _exit = true;
        _userClosing = true;
        try
        {
            _timer.Stop(); _inputTimer.Stop(); _updateTimer.Stop(); _callRingTimer.Stop();
            RememberComposerDraft();
            _draftSaveTimer.Stop();
            // The size kept is the normal one, also when the window closes maximized or hidden.
            _settings.WindowMaximized = WindowState == WindowState.Maximized;
            if (!RestoreBounds.IsEmpty) { _settings.WindowWidth = RestoreBounds.Width; _settings.WindowHeight = RestoreBounds.Height; }
            _settings.Save();
            await LeaveVoiceAsync(false);
            var server = _server; _server = null;
            if (server is not null) await server.DisposeAsync();
        }
        catch (Exception error)
        {
            AppLog.Write("exit", error.Message);
        }
        finally
        {
            if (_windowSource is not null)
            {
                UnregisterHotKey(_windowSource.Handle, 5101);
                UnregisterHotKey(_windowSource.Handle, 5102);
                _windowSource.RemoveHook(WindowMessage);
            }
            if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
            DisposeTrayIcons();
            _closeReady = true;
            Close();
        }
    }
}
