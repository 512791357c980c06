/*
 * Runs three pieces of main-window behaviour. The first is a red confirm dialog that runs an async
 * action, closes on success and re-arms its buttons on failure. The second holds event, message,
 * channel, invite, friend-invite and member-voice link intents until a signed-in, connected
 * workspace exists, then opens them once. The third is a quick-switch floating surface that loads
 * navigation results and resolves with the picked entry. Pending intents share generation
 * counters: each bump makes every guard lambda captured earlier return false, so older opens stop.
 * Consume calls do nothing until the session is ready, so ConsumePendingNativeEntriesAsync has to
 * run again after sign-in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Cydario.Core;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using HtmlAgilityPack;
using XamlAnimatedGif;
using WpfBrushes = System.Windows.Media.Brushes;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens a 460-wide modal with a description, a cancel button and a red confirm button. Success
    /// of the action closes the captured context. A thrown exception is swallowed and leaves the
    /// dialog open with confirm enabled, so the user can retry or cancel. With fixedFooter the
    /// buttons go into the modal footer and are swapped for a status label while the action runs.
    /// </summary>
    private void ConfirmAction(string title, string description, Func<Task> action,
        bool safeCancelDefault = false, bool fixedFooter = false, bool preserveDrawer = false)
    {
        var panel = OpenModal(title, 460, preserveDrawer);
        // Captured once before any buttons exist; both cancel and a successful submit hand this
        // same value to CloseSurfaceContext.
        var context = CaptureSurfaceContext();
        panel.Children.Add(UiKit.Text(description, 14, "#B5BAC1", false));
        var actions = new WrapPanel
        { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        // A fixed footer gets side insets and is handed to SetModalFooter instead of sitting under
        // the description.
        if (fixedFooter)
        {
            actions.Margin = new Thickness(24, 8, 24, 16);
            SetModalFooter(actions);
        }
        else panel.Children.Add(actions);
        var cancel = UiKit.Button(actions, T("取消"), () =>
        {
            CloseSurfaceContext(context);
            return Task.CompletedTask;
        });
        cancel.Margin = new Thickness(0, 0, 10, 0);
        // Makes cancel the target of both Enter and Esc, so pressing Enter in this dialog does not
        // confirm the action.
        if (safeCancelDefault) cancel.IsDefault = cancel.IsCancel = true;
        // Declared before submit so the lambda can capture it; it is assigned below before any
        // click or registered action can run.
        Button confirm = null;
        // Shared by submit and the fixed-footer click handler, so only one run of the action is in
        // flight at a time across both entry points.
        var submitting = false;
        Func<Task> submit = async () =>
        {
            if (submitting) return;
            submitting = true;
            // submitting is reset before closing, so a dialog kept open by CloseSurfaceContext can
            // still be submitted again.
            try { await action(); submitting = false; CloseSurfaceContext(context); }
            catch
            {
                submitting = false;
                // Both buttons are put back into the actions panel if something removed them,
                // cancel first and confirm last, so the user always has a way out after a failure.
                if (!FrameworkElement.ReferenceEquals(cancel.Parent, actions)) actions.Children.Insert(0, cancel);
                if (!FrameworkElement.ReferenceEquals(confirm.Parent, actions)) actions.Children.Add(confirm);
                confirm.IsEnabled = true;
            }
        };
        if (fixedFooter)
        {
            confirm = new Button { Content = T("确认"), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center };
            // Registers submit for this button in UiKit.Actions as well as the Click handler
            // below; both paths check the same submitting flag.
            UiKit.Actions.Add(confirm, submit);
            confirm.Click += async (_, __) =>
            {
                if (submitting) return;
                submitting = true;
                // The footer is emptied and replaced by a non-interactive label, so neither button
                // can be pressed while the action is awaited.
                actions.Children.Clear();
                var label = new TextBlock { Text = T("正在提交…"), Foreground = UiKit.Brush("#F2F3F5"), FontSize = 14,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false, Focusable = false, TextAlignment = TextAlignment.Center };
                actions.Children.Add(label);
                try { await action(); submitting = false; CloseSurfaceContext(context); }
                catch
                {
                    // On failure the label is removed and the buttons are rebuilt in the order
                    // cancel, then confirm.
                    actions.Children.Clear();
                    actions.Children.Insert(0, cancel);
                    actions.Children.Add(confirm);
                    submitting = false; confirm.IsEnabled = true;
                }
            };
            actions.Children.Add(confirm);
        }
        else confirm = UiKit.Button(actions, T("确认"), submit);
        confirm.Margin = new Thickness(0);
        // The red background marks the confirm button as the destructive choice in both footer
        // layouts.
        confirm.Background = UiKit.Brush("#DA373C");
        confirm.Foreground = WpfBrushes.White;
        // Cancel gets initial focus only when this modal is the topmost fixed surface.
        // UpdateLayout runs first so the new button is measured and arranged before Focus is
        // called.
        if (safeCancelDefault && ReferenceEquals(TopFixedSurface, _modalWindow))
        {
            _modalInitialFocus = cancel;
            _modalWindow?.UpdateLayout();
            cancel.Focus();
        }
    }
    /// <summary>
    /// All five conditions must hold: the session flag is set, the workspace is visible, the user
    /// id is positive, a token exists and the connection is live. If any one fails, the pending
    /// event stays queued.
    /// </summary>
    bool NativeEventSessionReady => _nativeEventSessionReady && Workspace.Visibility == Visibility.Visible
        && _ownId > 0 && !string.IsNullOrEmpty(_token) && _server?.Connected == true;
    /// <summary>
    /// Ids of zero or less are ignored. A new event replaces any pending link intent, including an
    /// adopted invite code, and bumps both counters so earlier event opens stop. It records the
    /// server current at receipt, then tries to open at once; before sign-in this only shows the
    /// banner.
    /// </summary>
    internal Task ReceiveNativeEventIntentAsync(int eventId) => Safe(async () =>
    {
        if (_exit || eventId <= 0) return;
        CancelNativeLinkIntent(true);
        _nativeEventGeneration++;
        _eventLinkVersion++;
        _pendingNativeEvent = eventId;
        _pendingNativeEventServer = _settings.Server;
        ShowNativeEventPendingBanner();
        await ConsumePendingNativeEventAsync();
    });
    /// <summary>
    /// The banner is built once and reused. Later calls only toggle its visibility by whether an
    /// event is still pending.
    /// </summary>
    void ShowNativeEventPendingBanner()
    {
        if (_nativeEventLoginBanner != null)
        {
            _nativeEventLoginBanner.Visibility = _pendingNativeEvent is null ? Visibility.Collapsed : Visibility.Visible;
            return;
        }
        if (_pendingNativeEvent is null) return;
        var panel = new StackPanel();
        panel.Children.Add(UiKit.Text(T("已收到活动链接。登录当前服务后打开；不会自动加入语音。"),
            13, "#F2F3F5", false));
        UiKit.Button(panel, T("取消打开活动"), () =>
        {
            CancelNativeEventIntent();
            return Task.CompletedTask;
        }, false);
        _nativeEventLoginBanner = new Border
        { Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 0), CornerRadius = new CornerRadius(8), Child = panel };
        _nativeEventLoginBanner.SetResourceReference(Border.BackgroundProperty, "SelectedBrush");
        // The banner is inserted just before LoginError in its parent panel. If LoginError's
        // parent is not a Panel, the banner is created but never added to the tree.
        if (LoginError.Parent is Panel parent)
            parent.Children.Insert(parent.Children.IndexOf(LoginError), _nativeEventLoginBanner);
    }
    /// <summary>
    /// Bumping both counters makes the guard captured by an in-flight
    /// ConsumePendingNativeEventAsync return false, so a cancel stops an open that has already
    /// started.
    /// </summary>
    void CancelNativeEventIntent()
    {
        _pendingNativeEvent = null;
        _pendingNativeEventServer = null;
        _nativeEventGeneration++;
        _eventLinkVersion++;
        if (_nativeEventLoginBanner != null) _nativeEventLoginBanner.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Does nothing until the session flag is set, so navigating before sign-in never discards a
    /// link that is waiting for login.
    /// </summary>
    void CancelNativeEventForNavigation()
    {
        if (!_nativeEventSessionReady) return;
        CancelNativeEventIntent();
        CancelNativeLinkIntent(true);
    }
    async Task ConsumePendingNativeEventAsync()
    {
        // The intent is cleared before any await. A second call made while the first is still
        // opening therefore finds nothing and cannot open the event twice.
        if (!NativeEventSessionReady || _pendingNativeEvent is not int pending) return;
        var server = _pendingNativeEventServer;
        var generation = _nativeEventGeneration;
        _pendingNativeEvent = null;
        _pendingNativeEventServer = null;
        if (_nativeEventLoginBanner != null) _nativeEventLoginBanner.Visibility = Visibility.Collapsed;
        // Example: an event is received while settings point at server A, and the user then signs
        // in to B. The stored server differs, so the intent is dropped without a notice.
        if (server != _settings.Server) return;
        if (!SupportsServerFeature("scheduledEvents"))
        {
            Notice(T("当前服务器尚不支持计划活动。"), NoticeKind.Warning);
            return;
        }
        // The generation captured above is compared on each check. A later receive or cancel bumps
        // the counter, and the open stops.
        await OpenEventLinkAsync(new Uri(EventLink.Create(_settings.Server, pending)),
            _eventLinkApi, () => generation == _nativeEventGeneration);
    }
    /// <summary>
    /// Uses the same readiness conditions as events, so event and link intents become consumable at
    /// the same moment.
    /// </summary>
    bool NativeLinkSessionReady => _nativeEventSessionReady && Workspace.Visibility == Visibility.Visible
        && _ownId > 0 && !string.IsNullOrEmpty(_token) && _server?.Connected == true;
    /// <summary>
    /// A link for another server does not touch the pending state; the message appears as a
    /// workspace notice, or in the login error text before sign-in. A matching link replaces any
    /// pending event and link and clears an adopted invite before it is stored.
    /// </summary>
    internal Task ReceiveNativeLinkIntentAsync(NativeLinkIntent intent) => Safe(async () =>
    {
        if (_exit) return; if (!intent.MatchesServer(_settings.Server))
        {
            var message = T("此链接不属于当前登录服务，请在对应服务中打开。");
            if (Workspace.Visibility == Visibility.Visible) Notice(message); else LoginError.Text = message;
            return;
        }
        CancelNativeEventIntent(); CancelNativeLinkIntent(true);
        _pendingNativeLink = intent; _pendingNativeLinkServer = _settings.Server;
        ShowNativeLinkPendingBanner(); await ConsumePendingNativeLinkAsync();
    });

    /// <summary>
    /// The generation bump disables the buttons on the current banner and stops in-flight opens. It
    /// also turns off friend-invite login. With clearAdopted, the adopted invite code is dropped
    /// too, and InviteBox is cleared only if it still holds exactly that code, so text the user
    /// typed is kept.
    /// </summary>
    void CancelNativeLinkIntent(bool clearAdopted = false)
    {
        _pendingNativeLink = null; _pendingNativeLinkServer = null; _nativeLinkGeneration++;
        _useNativeFriendInviteForLogin = false;
        if (_nativeLinkLoginBanner != null) _nativeLinkLoginBanner.Visibility = Visibility.Collapsed;
        if (clearAdopted)
        {
            if (_adoptedNativeInviteCode != null && InviteBox.Text == _adoptedNativeInviteCode) InviteBox.Clear();
            _adoptedNativeInviteCode = _adoptedNativeInviteServer = null;
        }
    }
    /// <summary>
    /// Rebuilds the banner content on every call from the pending intent. The message is the first
    /// match in this order: event id, message id, channel link, invite, then member voice. Buttons
    /// capture the current generation, so buttons from a replaced banner do nothing.
    /// </summary>
    void ShowNativeLinkPendingBanner()
    {
        var intent = _pendingNativeLink; if (intent == null) return;
        var generation = _nativeLinkGeneration;
        var panel = new StackPanel(); var message = intent.EventId > 0
            ? T("已收到活动链接。登录当前服务后打开；不会自动加入语音。")
            : intent.MessageId > 0 ? T("已收到消息链接。登录后打开对应消息。")
            : intent.IsChannelLink ? T("已收到频道链接。登录后打开对应频道。")
            : intent.IsInvite ? T("已收到当前服务的服务器邀请。登录后确认接受，或明确使用此邀请码注册登录；不会自动加入语音。")
            : T("已收到成员语音链接。登录当前服务后核对权限并预览；不会加入服务器或开启麦克风。");
        panel.Children.Add(UiKit.Text(message, 13, "#F2F3F5", false));
        // For a friend invite the message is replaced by a toggle. Each press flips
        // _useNativeFriendInviteForLogin and rebuilds the banner so the label matches the new
        // state. The button is disabled while connecting.
        if (intent.IsFriendInvite)
        {
            panel.Children.Clear();
            panel.Children.Add(UiKit.Text(_useNativeFriendInviteForLogin
                ? T("登录或注册时会发送好友申请。")
                : T("已收到好友邀请。登录后可确认发送好友申请。"),
                13, "#F2F3F5", false));
            UiKit.Button(panel, _useNativeFriendInviteForLogin
                ? T("先登录，稍后确认") : T("使用此邀请登录"), () =>
            {
                if (_connecting || generation != _nativeLinkGeneration) return Task.CompletedTask;
                _useNativeFriendInviteForLogin = !_useNativeFriendInviteForLogin;
                ShowNativeLinkPendingBanner();
                return Task.CompletedTask;
            }, false).IsEnabled = !_connecting;
        }
        // Adopting an invite ends the pending intent and moves its code into InviteBox. From then
        // on the code is checked by PrepareNativeInviteLogin and cleared by
        // CompleteNativeInviteLogin.
        if (intent.IsInvite)
        {
            var useInvite = UiKit.Button(panel, T("使用此邀请登录"), () =>
            {
                if (_connecting || generation != _nativeLinkGeneration || !intent.MatchesServer(_settings.Server))
                    return Task.CompletedTask;
                // Read before CancelNativeLinkIntent, because that call sets
                // _pendingNativeLinkServer to null.
                var server = _pendingNativeLinkServer;
                CancelNativeLinkIntent(true);
                _adoptedNativeInviteCode = intent.Code;
                _adoptedNativeInviteServer = server;
                InviteBox.Text = intent.Code;
                InviteBox.Focus();
                LoginError.Text = T("点击进入 Cydario 将使用此邀请登录或注册；不会自动加入语音。");
                return Task.CompletedTask;
            }, false);
            useInvite.IsEnabled = !_connecting;
        }
        UiKit.Button(panel, T("取消打开链接"), () =>
        {
            if (generation == _nativeLinkGeneration) CancelNativeLinkIntent(true); return Task.CompletedTask;
        }, false);
        // The Border is created and inserted before LoginError once; later rebuilds only replace
        // its Child and show it again.
        if (_nativeLinkLoginBanner == null)
        {
            _nativeLinkLoginBanner = new Border { Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 0), CornerRadius = new CornerRadius(8) };
            _nativeLinkLoginBanner.SetResourceReference(Border.BackgroundProperty, "SelectedBrush");
            if (LoginError.Parent is Panel parent) parent.Children.Insert(parent.Children.IndexOf(LoginError), _nativeLinkLoginBanner);
        }
        _nativeLinkLoginBanner.Child = panel; _nativeLinkLoginBanner.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Before a login that uses code, an adopted code must still belong to the same origin as the
    /// server it came from; otherwise this throws. Example: code X is adopted from server A, and
    /// the user switches to B but keeps X, so it throws. A different code drops the adoption. Any
    /// non-empty code cancels the pending link without clearing the adoption.
    /// </summary>
    void PrepareNativeInviteLogin(string server, string code)
    {
        if (_adoptedNativeInviteCode is not null && code == _adoptedNativeInviteCode)
        {
            if (_adoptedNativeInviteServer == null || !EventLink.SameOrigin(server, new Uri(_adoptedNativeInviteServer)))
                throw new InvalidOperationException(T("邀请所属服务已变化，请重新打开原链接。"));
        }
        if (code != _adoptedNativeInviteCode) _adoptedNativeInviteCode = _adoptedNativeInviteServer = null;
        if (!string.IsNullOrEmpty(code)) CancelNativeLinkIntent();
    }
    /// <summary>
    /// Runs after a login with code. It has effect only when code is the adopted one, and it clears
    /// InviteBox only if the box still shows it.
    /// </summary>
    void CompleteNativeInviteLogin(string code)
    {
        if (_adoptedNativeInviteCode == null || code != _adoptedNativeInviteCode) return;
        if (InviteBox.Text == code) InviteBox.Clear();
        _adoptedNativeInviteCode = _adoptedNativeInviteServer = null;
    }
    async Task ConsumePendingNativeLinkAsync()
    {
        // Same pattern as events: nothing happens until the session is ready, and the intent is
        // cleared before any await so it opens at most once.
        if (!NativeLinkSessionReady || _pendingNativeLink is not { } intent) return;
        var server = _pendingNativeLinkServer; var generation = _nativeLinkGeneration;
        _pendingNativeLink = null; _pendingNativeLinkServer = null;
        if (_nativeLinkLoginBanner != null) _nativeLinkLoginBanner.Visibility = Visibility.Collapsed;
        // Both the server stored at receipt and the intent's own server must match the current
        // one; otherwise the link is dropped silently.
        if (server != _settings.Server || !intent.MatchesServer(_settings.Server)) return;
        // Dispatch follows the first match in this order: message id, channel link, event id,
        // friend invite, invite, otherwise member voice. Each target receives a guard tied to the
        // captured generation.
        if (intent.MessageId > 0) await OpenRecoverableMessageLinkAsync(intent.ChannelId, intent.MessageId, () => generation == _nativeLinkGeneration);
        else if (intent.IsChannelLink) await OpenTextChannelLinkAsync(intent.ChannelId, () => generation == _nativeLinkGeneration);
        else if (intent.EventId > 0) { if (SupportsServerFeature("scheduledEvents")) await OpenEventLinkAsync(intent.Target, _eventLinkApi, () => generation == _nativeLinkGeneration); else Notice(T("当前服务器尚不支持计划活动。"), NoticeKind.Warning); }
        else if (intent.IsFriendInvite) ShowFriendInviteAcceptance(intent.Code, () => generation == _nativeLinkGeneration);
        else if (intent.IsInvite) ShowJoinCommunity(_nativeLinkAdminApi, intent.Code, () => generation == _nativeLinkGeneration, true);
        else await OpenMemberVoiceUrlAsync(intent.Target, _memberVoiceApi, () => generation == _nativeLinkGeneration);
    }
    /// <summary>
    /// Each receive method cancels the other kind of intent, so at most one is pending, and this
    /// picks whichever exists.
    /// </summary>
    Task ConsumePendingNativeEntriesAsync() => _pendingNativeLink == null
        ? ConsumePendingNativeEventAsync() : ConsumePendingNativeLinkAsync();

    /// <summary>
    /// True while a quick-switch navigation is in flight and its snapshot is still current. With no
    /// predicate set, a navigating flag alone counts as busy.
    /// </summary>
    bool NavigationBusy => _navigating && (_navigationPendingCurrent?.Invoke() ?? true);
    async void QuickSwitch_Click(object sender, RoutedEventArgs e) => await ShowQuickSwitcherAsync();
    private void Inbox_Click(object sender, RoutedEventArgs e) => ShowInboxPanel("unread");
}
