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
        await OpenEventMessageUrlAsync(new Uri(EventLink.Create(_settings.Server, pending)),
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
        else if (intent.EventId > 0) { if (SupportsServerFeature("scheduledEvents")) await OpenEventMessageUrlAsync(intent.Target, _eventLinkApi, () => generation == _nativeLinkGeneration); else Notice(T("当前服务器尚不支持计划活动。"), NoticeKind.Warning); }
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
    /// <summary>
    /// Shows the switcher and waits for a choice, then navigates. A custom query replaces the
    /// server navigation request and relaxes the staleness checks to server and drawer only.
    /// scopedNavigate or navigate, in that order, replace NavigateEntryAsync.
    /// </summary>
    async Task ShowQuickSwitcherAsync(bool unreadOnly = false, Func<string, Task<JsonNode>> query = null,
        Func<NavigationEntry, Task> navigate = null,
        Func<NavigationEntry, Func<bool>, Task> scopedNavigate = null)
    {
        // A switcher that is open and still current is only reactivated, with focus on its first
        // TextBox. A stale one is cancelled on the next line before a new one opens.
        if (_navigationOpen) { if (_quickSwitchCurrent?.Invoke() == true && _quickSwitchWindow is { } openWindow) { openWindow.Activate(); VisualDescendants(openWindow).OfType<TextBox>().FirstOrDefault()?.Focus(); return; } }
        _cancelQuickSwitcher?.Invoke();
        // No switcher opens while another navigation is busy, while inspection is active, or when
        // the default query has no live connection.
        if (NavigationBusy || (query == null && _server?.Connected != true) || _inspectionActive) return;
        // owner identifies this call. The finally block clears the shared fields only while this
        // call still owns them, so an older switcher that finishes late cannot wipe a newer one's
        // state.
        var owner = new object(); var context = CaptureSurfaceContext();
        var account = _cloudAccountGeneration;
        var server = _settings.Server;
        var originChannel = _channelId; var originCommunity = _communityId; var modal = _modalOpenVersion;
        var drawer = _messageSearchDrawerOpenVersion; var settings = _settingsFormGeneration;
        var connection = _server; var previousFocus = Keyboard.FocusedElement;
        var canceled = false; var navigating = false; var closing = false; var loaded = false;
        NavigationEntry accepted = null; FixedSurface floating = null; DispatcherTimer watcher = null;
        // Continuations run asynchronously, so TrySetResult from a key or Closed handler does not
        // run the rest of this method inside that handler.
        var completion = new TaskCompletionSource<NavigationEntry>(TaskCreationOptions.RunContinuationsAsynchronously);
        _navigationOpen = true;
        _quickSwitchOwner = owner;
        // Current means topmost, owned by this call, neither closing nor cancelled, and on the
        // same server and drawer version. For the default query the account, channel, community,
        // modal, settings form and connection object must also be unchanged.
        _quickSwitchCurrent = () => ReferenceEquals(TopFixedSurface, _quickSwitchWindow) && _quickSwitchWindow?.OwnerValue == _quickSwitchOwner && !closing
                && !canceled && _settings.Server == server && _messageSearchDrawerOpenVersion == drawer
                && (query != null || (_cloudAccountGeneration == account && _channelId == originChannel && _communityId == originCommunity
                && _modalOpenVersion == modal && _settingsFormGeneration == settings && ReferenceEquals(_server, connection)));
        // The owner check stops a cancel delegate left over from an earlier switcher from closing
        // a newer window.
        Action cancelSwitcher = () => { if (_quickSwitchWindow?.OwnerValue == _quickSwitchOwner) { canceled = true; completion.TrySetResult(null); _quickSwitchWindow?.Close(); } };
        _cancelQuickSwitcher = cancelSwitcher;
        bool stillOpen() => !canceled;
        // Looser than _quickSwitchCurrent, because navigation itself changes the channel and
        // closes surfaces. Only the server and, for the default query, the account and connection
        // object are compared.
        bool stillCurrent() => _settings.Server == server
            && (query != null || (_cloudAccountGeneration == account && ReferenceEquals(_server, connection)));
        void setNavigationBusy(bool busy)
        {
            _navigating = busy;
            _navigationPendingCurrent = busy ? new Func<bool>(stillCurrent) : null;
        }
        try
        {
            var host = new Border { Background = UiKit.Brush("#313338") };
            var content = new StackPanel { Margin = new Thickness(26) }; host.Child = new Border { Background = UiKit.Brush("#313338"), BorderBrush = UiKit.Brush("#484B52"), BorderThickness = new Thickness(1), CornerRadius = new System.Windows.CornerRadius(12), Child = UiKit.Scroll(content) };
            KeyboardNavigation.SetTabNavigation(host.Child, KeyboardNavigationMode.Cycle);
            content.Children.Add(UiKit.Text(unreadOnly ? T("打开未读频道，回到朋友的对话中。") : T("查找服务器、频道与私信。语音房间打开后需主动加入。"), 12, "#A7ABB5", false));
            var input = UiKit.Input(content, T("搜索（# 文字 · ! 语音 · @ 私信 · * 服务器）"), "", 120, false);
            AutomationProperties.SetName(input, T("快速切换搜索"));
            var composingSearch = false;
            TextCompositionManager.AddPreviewTextInputStartHandler(input, (_, __) => { composingSearch = true; });
            TextCompositionManager.AddPreviewTextInputHandler(input, (_, __) => { composingSearch = true; });
            input.LostKeyboardFocus += (_, __) => { composingSearch = false; };
            var clear = new Button { Content = T("清除搜索"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Visibility = Visibility.Collapsed };
            AutomationProperties.SetName(clear, T("清除搜索"));
            clear.Click += (_, __) => { input.Clear(); input.Focus(); };
            content.Children.Add(clear);
            var status = UiKit.Text(T("正在加载频道与私信…"), 13, "#F2F3F5", false); content.Children.Add(status);
            // The list takes the window height minus 390, clamped between 100 and
            // MinimumDiscussionWidth. Example: a 450-high window gives 60, which is raised to 100.
            var results = new ListBox { Height = Math.Clamp(ActualHeight - 390, 100, MinimumDiscussionWidth), Margin = new Thickness(0, 12, 0, 10),
                ItemTemplate = (DataTemplate)FindResource("NavigationResultTemplate"), IsEnabled = false };
            AutomationProperties.SetName(results, T("快速切换结果")); content.Children.Add(results);
            var empty = UiKit.Text(unreadOnly ? T("当前没有未读消息") : T("没有匹配的频道或私信"),14, "#A7ABB5", false); empty.Visibility = Visibility.Collapsed; content.Children.Add(empty);
            content.Children.Add(UiKit.Text(T("↑ ↓ 选择     Enter 打开     Esc 返回"), 11, "#9298A5", false));
            // loading blocks navigateAsync until a load finishes or the modifier lock below is
            // released.
            var entries = Array.Empty<NavigationEntry>(); var loading = false; var incomplete = false;
            var retry = new Button { Content = T("重试"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
            AutomationProperties.SetName(retry, T("重新加载频道与私信"));
            content.Children.Insert(content.Children.IndexOf(status) + 1, retry);
            var modifierShortcutPresses = new HashSet<Key>();
            retry.Click += async (_, __) => await loadAsync();
            input.TextChanged += async (_, __) => await loadAsync();
            var modifierShortcutTarget = (IInputElement)null;
            // Each call takes a new NavigationRequestVersion. After the await, and in the catch
            // and finally blocks, the UI is touched only when this call is still the latest and
            // the window is not closing, so slow older responses are discarded. Input and list are
            // disabled during the load.
            async Task loadAsync()
            {
                var version = ++NavigationRequestVersion;
                var text = TextMatch.Normalize(input.Text); var selectedIndex = results.SelectedIndex;
                loading = true; input.IsEnabled = false; results.IsEnabled = false; retry.Visibility = Visibility.Collapsed;
                clear.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
                status.Visibility = Visibility.Visible; empty.Visibility = Visibility.Collapsed;
                status.Text = T("正在获取完整结果…"); results.ItemsSource = null;
                FrameworkElement milestoneTarget = null; string milestoneText = null; var milestone = false;
                // If the status line was visible when the load started, its text is remembered and
                // announced afterwards together with the outcome.
                if (IsShown(status)) { milestone = true; milestoneTarget = status; milestoneText = status.Text; }
                try
                {
                    var exactChannel = TryParseChannelIdSearch(text, out _);
                    JsonNode response;
                    if (query != null) response = await query(text);
                    else
                    {
                        const int resultLimit = 200;
                        var navigationQuery = $"limit={resultLimit}";
                        // When the text parses as a channel-id search, q is left out and only the
                        // limit is sent.
                        if (!string.IsNullOrEmpty(text) && !exactChannel) navigationQuery += "&q=" + Uri.EscapeDataString(text);
                        response = await API.GetOpenAsync("/api/navigation?" + navigationQuery,
                            _token, connection, () => closing || NavigationRequestVersion != version,
                            "space=app-navigation", $"limit={resultLimit}", "query=open", $"canceled={(closing || NavigationRequestVersion != version)}");
                    }
                    if (closing || NavigationRequestVersion != version) return;
                    List<NavigationEntry> local;
                    if (query != null) local = ParseServerMessages(response);
                    else
                    {
                        // Message matches are added only when the server reports messageMatch as
                        // exact. They are parsed without the unread filter and appended once per
                        // MessageId.
                        var exactMessageEntries = !string.IsNullOrEmpty(text)
                            && response?["messageMatch"]?.GetValue<string>() == "exact"
                                ? ParseNavigationEntries(response, originChannelId: originChannel, originCommunityId: originCommunity) : new List<NavigationEntry>();
                        local = ParseNavigationEntries(response, unreadOnly: unreadOnly, originChannelId: originChannel, originCommunityId: originCommunity);
                        var seenMessages = new HashSet<int>();
                        foreach (var exact in exactMessageEntries) if (exact.MessageId > 0 && seenMessages.Add(exact.MessageId)) local.Add(exact);
                        var sourceArray = response?["results"] as JsonArray;
                        // Throws unless a response exists and its results is an array whose count
                        // equals the parsed list. The catch below turns this into the retry state.
                        if (response == null || (sourceArray == null && response["results"] != null) || sourceArray?.Count != local.Count) throw new NavigationResultException(T("快速切换结果无效，请重试。"));
                        // Closed text channels are hidden from the normal switcher but stay in the
                        // unread view.
                        if (!unreadOnly) local.RemoveAll(result => string.Equals(result.Kind, "text", StringComparison.Ordinal) && result.Closed);
                        // Looks up the previously selected entry in the new list. Not found gives
                        // -1, which falls back to selecting the first entry below.
                        if (selectedIndex >= 0) { var current = results.SelectedItem as NavigationEntry; selectedIndex = local.IndexOf(current); }
                        local.Sort(RankNavigationResult);
                    }
                    // Entries that cannot navigate are skipped. For a duplicate Id the
                    // better-ranked entry is kept, where a negative RankNavigationResult means the
                    // first argument ranks higher.
                    var merged = new Dictionary<string, NavigationEntry>();
                    foreach (var source in new[] { local })
                        foreach (var item in source.Where(item => item.CanNavigate())) if (!merged.TryGetValue(item.Id, out var existing) || RankNavigationResult(item, existing) < 0) merged[item.Id] = item;
                    entries = merged.Values.ToArray(); Array.Sort(entries, RankNavigationResult);
                    // The default query trusts the server's incomplete flag; the cast throws if
                    // that flag is missing, which shows the error state. A custom query counts 200
                    // or more results as truncated.
                    incomplete = query == null ? (bool)response["incomplete"] : entries.Length >= 200;
                    results.ItemsSource = entries; empty.Visibility = entries.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                    if (selectedIndex >= 0 && selectedIndex < entries.Length) results.SelectedIndex = selectedIndex;
                    else if (entries.Length > 0) { results.SelectedIndex = 0; results.Dispatcher.BeginInvoke((Action)(() => { if (results.SelectedItem != null) results.ScrollIntoView(results.SelectedItem); }), DispatcherPriority.Background); }
                    status.Visibility = incomplete ? Visibility.Visible : Visibility.Collapsed;
                    status.Text = incomplete ? T("结果较多，请输入更多内容；显示前 200 个。") : "";
                }
                catch (Exception ex) { if (!closing && NavigationRequestVersion == version) { results.ItemsSource = null; retry.Visibility = Visibility.Visible; status.Visibility = Visibility.Visible; status.Text = UserError.Format(ex); empty.Visibility = Visibility.Collapsed; } }
                finally { if (!closing && NavigationRequestVersion == version) { loading = false; input.IsEnabled = true; results.IsEnabled = true; if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && modifierShortcutPresses.Contains(Key.F)) { Dispatcher.Invoke(() => FocusSearchField(input)); input.IsEnabled = false; results.IsEnabled = false; loading = true; } if (milestone && IsShown(results)) AnnounceNavigationMilestone(milestoneTarget, milestoneText + "；" + (TextOf(status) ?? (entries.Length == 0 ? T("无结果") : string.Format(CultureInfo.CurrentCulture, T("{0} 个结果"), entries.Length)))); } }
            }
            // While loading, it restarts the watcher and ignores the request. Otherwise it records
            // the choice and resolves completion; navigating is set before Close so the Closed
            // handler does not treat the close as a cancel.
            async Task navigateAsync()
            {
                if (loading) { watcher?.Start(); return; }
                if (results.SelectedItem is not NavigationEntry selected) return;
                accepted = selected; navigating = true; floating?.Close(); completion.TrySetResult(accepted);
            }
            // Keys held with a modifier are remembered in modifierShortcutPresses. Auto-repeat of
            // Ctrl+F or Ctrl+Enter therefore fires once per hold, and Ctrl+F keeps the controls
            // locked until the watcher sees all modifiers released.
            host.PreviewKeyDown += async (_, e) => {
                // Alt or Windows system-key presses are swallowed here so they do not reach the
                // surface's own handling.
                if (Keyboard.Modifiers is ModifierKeys.Alt or ModifierKeys.Windows
                    && FrameIsAltSystemKey(e)) { e.Handled = true; return; }
                var shortcutFocus = FocusedSurfaceControlKey.Create(
                    Keyboard.Modifiers, input.IsKeyboardFocusWithin, clear.IsKeyboardFocusWithin, retry.IsKeyboardFocusWithin,
                    results.IsKeyboardFocusWithin, input.IsEnabled, clear.IsEnabled, retry.IsEnabled, results.IsEnabled);
                var repeatedModifierShortcut = shortcutFocus.HasModifier && modifierShortcutPresses.Contains(e.Key);
                if (shortcutFocus.Control && e.Key == Key.F && !repeatedModifierShortcut)
                {
                    FocusSearchField(input);
                    input.IsEnabled = false; results.IsEnabled = false; retry.IsEnabled = false; clear.IsEnabled = false; loading = true;
                    modifierShortcutPresses.Add(e.Key); modifierShortcutTarget = input; e.Handled = true; return;
                }
                if (shortcutFocus.Control && e.Key == Key.Enter && !repeatedModifierShortcut)
                {
                    await navigateAsync(); modifierShortcutPresses.Add(e.Key); modifierShortcutTarget = results; e.Handled = true; return;
                }
                var focusNavigation = KeyboardFocusNavigation.Create(input.IsKeyboardFocusWithin, clear.IsKeyboardFocusWithin, retry.IsKeyboardFocusWithin,
                    results.IsKeyboardFocusWithin, retry.Visibility == Visibility.Visible,
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), e.Key);
                if (focusNavigation.Target == KeyboardFocusTarget.Input)
                {
                    input.Focus(); input.CaretIndex = focusNavigation.HorizontalNavigation == KeyboardHorizontalFocusNavigation.First ? 0
                        : focusNavigation.HorizontalNavigation == KeyboardHorizontalFocusNavigation.Last ? input.Text.Length : input.CaretIndex;
                    e.Handled = true; return;
                }
                if (focusNavigation.Target == KeyboardFocusTarget.Clear) { clear.Focus(); e.Handled = true; return; }
                if (focusNavigation.Target == KeyboardFocusTarget.Retry) { retry.Focus(); e.Handled = true; return; }
                if (focusNavigation.Target == KeyboardFocusTarget.Results)
                {
                    results.Focus(); results.SelectedIndex = focusNavigation.ResultSelectionIndex;
                    if (focusNavigation.ResultSelectionIndex >= 0)
                        results.Dispatcher.BeginInvoke((Action)(() => results.ScrollIntoView(results.SelectedItem)), DispatcherPriority.Background);
                    e.Handled = true; return;
                }
                // In the list, Up and Down move one step within bounds. From the input, Down jumps
                // to the first entry and Up to the last. Example: with 5 entries and focus in the
                // input, Up selects index 4.
                if (e.Key == Key.Up && results.SelectedIndex > 0) results.SelectedIndex--;
                if (e.Key == Key.Down && results.SelectedIndex < entries.Length - 1) results.SelectedIndex++;
                if (input.IsKeyboardFocusWithin && (e.Key is Key.Up or Key.Down)) results.SelectedIndex = e.Key == Key.Down ? 0 : entries.Length - 1;
                if ((e.Key is Key.Up or Key.Down) && results.SelectedIndex >= 0) results.ScrollIntoView(results.SelectedItem);
                // Page Up and Page Down bring the selected item plus four more item heights into
                // view.
                if (results.SelectedIndex >= 0 && (e.Key == Key.Prior || e.Key == Key.Next) && results.ItemContainerGenerator.ContainerFromIndex(results.SelectedIndex) is ListBoxItem item)
                    item.BringIntoView(new System.Windows.Rect(0, 0, item.ActualWidth, item.ActualHeight * 5));
                // Enter navigates unless it repeats a held modifier shortcut; every other key is
                // recorded as pressed.
                if (e.Key == Key.Enter && !repeatedModifierShortcut) await navigateAsync(); else if (e.Key != Key.Enter) modifierShortcutPresses.Add(e.Key);
                if (e.Key == Key.Enter) modifierShortcutTarget = results;
                // Esc resolves with no choice, so the await below returns without navigating.
                if (e.Key == Key.Escape) { e.Handled = true; completion.TrySetResult(null); floating?.Close(); }
            };
            // Yields briefly before reading the selection, so the click's own handling finishes
            // first.
            results.PreviewMouseLeftButtonUp += async (_, __) => { await Task.Delay(1); await navigateAsync(); };
            // Clicks on empty areas return focus to the search box; clicks on controls keep their
            // focus.
            host.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is not System.Windows.Controls.Control && !input.IsKeyboardFocusWithin) input.Focus(); };
            floating = CreateFloatingSurface(unreadOnly ? T("未读消息") : T("快速切换"), host, 650, 680, cancelSwitcher, 360);
            _quickSwitchWindow = floating;
            // Closing sets closing, so any load still running stops updating the UI. Unless a
            // choice was already accepted, closing counts as a cancel and resolves with no choice.
            floating.Closed += (_, __) => { closing = true; floating = null; if (_quickSwitchWindow == floating) { _quickSwitchWindow = null; _quickSwitchOwner = null; _quickSwitchCurrent = null; _cancelQuickSwitcher = null; } if (!navigating) { canceled = true; completion.TrySetResult(null); } };
            host.Loaded += (_, __) => { if (floating != null && ReferenceEquals(TopFixedSurface, floating)) input.Focus(); };
            // Focus is queued at Input priority after Show and applied only if this surface is
            // still topmost.
            floating.Show(); Dispatcher.BeginInvoke((Action)(() => { if (floating != null && ReferenceEquals(TopFixedSurface, floating)) FocusSearchField(input); }), DispatcherPriority.Input);
            // Every 100 ms the watcher pulls focus back to the search box if the surface is
            // inactive and focus has left its controls. While a modifier lock holds loading, it
            // waits until no modifiers are pressed, then unlocks the controls, forgets the pressed
            // keys and stops itself.
            watcher = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            watcher.Tick += (_, __) => {
                if (!ReferenceEquals(TopFixedSurface, floating)) return;
                if (floating != null && !floating.IsActive && !ReferenceEquals(Keyboard.FocusedElement, input) && !ReferenceEquals(Keyboard.FocusedElement, clear) && !ReferenceEquals(Keyboard.FocusedElement, retry) && !ReferenceEquals(Keyboard.FocusedElement, results))
                    FocusSearchField(input);
                if (!loading) return;
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    input.IsEnabled = true; results.IsEnabled = true; loading = false; modifierShortcutTarget = null; modifierShortcutPresses.Clear(); watcher.Stop();
                }
            };
            watcher.Start();
            // Errors from loading or navigating are shown as a notice only while the switcher is
            // still open, or once navigating, still current. Every error type is logged under
            // quick-switch.
            await loadAsync();
            if (!stillOpen()) return;
            var selected = await completion.Task;
            if (selected == null || !stillOpen()) return;
            accepted = selected;
            navigating = true;
            // The busy flag stays set for the whole navigation with stillCurrent as its predicate,
            // so NavigationBusy blocks opening another switcher meanwhile.
            setNavigationBusy(true);
            if (!stillCurrent()) return;
            // Only scopedNavigate and the default NavigateEntryAsync receive stillCurrent; a plain
            // navigate delegate does not get it.
            if (scopedNavigate != null) await scopedNavigate(selected, stillCurrent);
            else if (navigate != null) await navigate(selected);
            else await NavigateEntryAsync(selected, stillCurrent, null);
        }
        catch (Exception exception) { if (navigating ? stillCurrent() : stillOpen()) Notice(UserError.Format(exception), NoticeKind.Error); AppLog.Write("quick-switch", exception.GetType().Name); }
        finally { watcher?.Stop(); setNavigationBusy(false); if (_quickSwitchOwner == owner) { _navigationOpen = false; _navigationPendingCurrent = null; _quickSwitchOwner = null;
                // The busy flag is always reset. The remaining shared switcher fields are reset
                // only while owner is still this call's object.
                _quickSwitchCurrent = null; _cancelQuickSwitcher = null; _quickSwitchWindow = null; } }
    }
}
