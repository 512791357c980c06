/*
 * Answers remote-control requests and manages the banner shown while the computer is being
 * controlled. A request counts as accepted only if the user agreed and it is still the current
 * coordinator's pending request, both before and after shared geometry is published. The banner
 * tracks host pause changes and work-area changes, unsubscribing when it closes. A user's attempt
 * to close it reclaims control instead.
 */
using Cydario.RemoteControl;
using Cydario.RemoteControl.Integration;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private bool ControlRequestPending(ControlCoordinator remote, ControlRequest request) =>
        ReferenceEquals(_remote, remote) && ReferenceEquals(remote.Host?.Pending, request);

    private async Task RespondToControlRequestAsync(ControlCoordinator remote, ControlRequest request, bool choice)
    {
        // A decline skips publishing geometry altogether.
        var accepted = choice && ControlRequestPending(remote, request);
        if (accepted)
        {
            await PublishSharedGeometryAsync();
            // Re-checked after the await, because the request may have been replaced or the shared
            // region may be stale. In either case it is answered as a refusal.
            accepted = ControlRequestPending(remote, request) && SharedControlRegionIsCurrent();
        }
        // A response is always sent, including for declines.
        await remote.RespondAsync(request, accepted, ControlCapabilities.Implemented, default);
    }

    private void WireRemoteBanner(Window banner, TextBlock status, HostSession host)
    {
        void UpdateStatus()
        {
            var text = T(host.IsPaused ? "远程控制已暂停" : "对方正在控制你的电脑");
            // Identical text is skipped so screen readers are not re-announced.
            if (status.Text == text) return;
            status.Text = text;
            UIElementAutomationPeer.FromElement(status)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        void OnPauseChanged() => Ui(() =>
        {
            if (ReferenceEquals(_remoteBanner, banner)) UpdateStatus();
        });

        void Place()
        {
            // Centred horizontally, 24 units below the work-area top; for example, a 1920-wide
            // area and a 400-wide banner give Left 760.
            banner.Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - banner.ActualWidth) / 2d;
            banner.Top = SystemParameters.WorkArea.Top + 24d;
        }

        void OnWorkAreaChanged(object? sender, PropertyChangedEventArgs args) => Place();

        host.PauseChanged += OnPauseChanged;
        banner.Closed += (_, _) => host.PauseChanged -= OnPauseChanged;
        banner.Closing += (_, e) =>
        {
            // While this banner is current, closing is cancelled and control is reclaimed instead.
            // The banner actually closes only once it is no longer current.
            if (!ReferenceEquals(_remoteBanner, banner)) return;
            e.Cancel = true;
            var remote = _remote;
            if (remote is not null)
                _ = Safe(() => remote.ReclaimAsync(ControlRevokeReason.Host, default), false);
        };
        // This is a static event, so the handler on the next line removes it on close; otherwise
        // the static event would keep the banner closure alive.
        SystemParameters.StaticPropertyChanged += OnWorkAreaChanged;
        banner.Closed += (_, _) => SystemParameters.StaticPropertyChanged -= OnWorkAreaChanged;
        // The banner is re-centred whenever ActualWidth changes.
        banner.SizeChanged += (_, _) => Place();
    }

    /// <summary>
    /// Shows the topmost banner while this computer is being controlled. One banner at a time;
    /// its close button goes through the banner's closing, which reclaims control.
    /// </summary>
    private void ShowRemoteBanner()
    {
        var host = _remote?.Host;
        if (_remoteBanner != null || host == null) return;
        var status = UiKit.Text(T(host.IsPaused ? "远程控制已暂停" : "对方正在控制你的电脑"), 14, "#F2F3F5", true);
        status.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(status);
        var banner = new Window
        {
            Title = "Cydario",
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Background = UiKit.Brush("#1E1F22"),
            Content = new Border { Padding = new Thickness(14, 8, 8, 8), Child = row }
        };
        var reclaim = UiKit.Button(row, T("收回控制"), () => banner.Close());
        reclaim.Margin = new Thickness(12, 0, 0, 0);
        _remoteBanner = banner;
        WireRemoteBanner(banner, status, host);
        banner.Show();
    }

    private void HideRemoteBanner()
    {
        var banner = _remoteBanner;
        if (banner == null) return;
        // Cleared first, so the banner's closing no longer reclaims.
        _remoteBanner = null;
        banner.Close();
    }

    /// <summary>
    /// Ctrl+Alt+F12 takes control back from anywhere while this computer is controlled.
    /// </summary>
    private void RegisterReclaimHotkey()
    {
        if (_reclaimHotkeyRegistered || _windowSource == null) return;
        _reclaimHotkeyRegistered = RegisterHotKey(_windowSource.Handle, ReclaimHotkeyId, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, VK_F12);
        if (!_reclaimHotkeyRegistered) AppLog.Write("hotkey", "Ctrl+Alt+F12 is already in use");
    }

    private void UnregisterReclaimHotkey()
    {
        if (!_reclaimHotkeyRegistered) return;
        _reclaimHotkeyRegistered = false;
        if (_windowSource != null) UnregisterHotKey(_windowSource.Handle, ReclaimHotkeyId);
    }

    private void ReclaimFromHotkey()
    {
        var remote = _remote;
        if (remote is not { IsHostSessionOpen: true }) return;
        _ = Safe(async () =>
        {
            await remote.ReclaimAsync();
            Notice(T("已收回控制。"));
            RefreshRemoteUi();
        }, false);
    }

    private static string RemoteReason(ControlRevokeReason reason) => reason switch
    {
        ControlRevokeReason.Host => T("共享者已收回控制"),
        ControlRevokeReason.Viewer => T("控制方已断开"),
        ControlRevokeReason.Denied => T("对方拒绝了请求"),
        ControlRevokeReason.Timeout => T("请求超时"),
        ControlRevokeReason.Busy => T("对方正被其他人控制"),
        ControlRevokeReason.Idle => T("长时间无操作"),
        ControlRevokeReason.ShareStopped => T("屏幕共享已停止"),
        ControlRevokeReason.Locked => T("电脑已锁定"),
        ControlRevokeReason.Disconnected => T("连接已断开"),
        ControlRevokeReason.VersionMismatch => T("双方版本不兼容"),
        ControlRevokeReason.Expired => T("授权已到期"),
        ControlRevokeReason.PreparingFailed => T("无法准备键鼠输入"),
        ControlRevokeReason.LocalInput => T("本机有人操作"),
        _ => T("连接异常")
    };
}
