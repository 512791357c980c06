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
}
