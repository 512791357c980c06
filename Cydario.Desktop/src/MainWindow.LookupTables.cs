/*
 * Holds the main window's static lookup tables (permission labels, settings pages with search
 * keywords, a mention regex and a key set) and the small helpers around them. Incoming payloads
 * and communities are checked against the current community id, and rows can be reordered in a
 * panel. Synced account data is validated before use, and roles are sorted by rank. Panels are
 * detached into floating windows that follow the panel's Visibility. Visibility handlers
 * invalidate a login attempt that is in progress, and a UI timer runs the periodic voice, notice,
 * reminder and screen-share statistics work in a fixed order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO.Pipes;
using System.Net.Http;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using HtmlAgilityPack;
using Cydario.Core;
using Cydario.Core.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Brushes = System.Windows.Media.Brushes;
using Forms = System.Windows.Forms;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each entry pairs a permission key with its localized display text.
    /// </summary>
    private static readonly (string, string)[] PermissionLabels =
    {
        ("CREATE_EVENTS", Localization.T("创建计划活动")),
        ("MANAGE_EVENTS", Localization.T("管理计划活动")),
        ("SEND_MESSAGES", Localization.T("发送消息")),
        ("REACT_TO_MESSAGES", Localization.T("回应消息")),
        ("PIN_MESSAGES", Localization.T("置顶消息")),
        ("UPLOAD_FILES", Localization.T("上传文件")),
        ("JOIN_VOICE_CHANNELS", Localization.T("加入语音")),
        ("SHARE_SCREEN", Localization.T("共享屏幕")),
        ("ENABLE_WEBCAM", Localization.T("开启摄像头")),
        ("MANAGE_CHANNELS", Localization.T("管理频道")),
        ("MANAGE_CHANNEL_PERMISSIONS", Localization.T("管理频道权限")),
        ("MANAGE_CATEGORIES", Localization.T("管理分类")),
        ("MANAGE_ROLES", Localization.T("管理身份组")),
        ("MANAGE_EMOJIS", Localization.T("管理表情")),
        ("MANAGE_SETTINGS", Localization.T("管理平台设置")),
        ("MANAGE_USERS", Localization.T("管理用户")),
        ("MOVE_MEMBERS", Localization.T("移动语音成员")),
        ("MANAGE_MESSAGES", Localization.T("管理消息")),
        ("MANAGE_STORAGE", Localization.T("管理文件存储")),
        ("MANAGE_INVITES", Localization.T("管理邀请")),
        ("MANAGE_UPDATES", Localization.T("管理服务器更新")),
        ("MANAGE_PLUGINS", Localization.T("管理插件")),
        ("MANAGE_PLUGIN_PERMISSIONS", Localization.T("管理插件权限")),
        ("USE_PLUGINS", Localization.T("使用插件")),
        ("VIEW_USER_SENSITIVE_DATA", Localization.T("查看用户敏感信息")),
    };

    private static readonly Regex MentionQuery = new(
        @"(?:^|\s)(?:(?<channel>\#)(?<channelQuery>[^\s@#]{0,40})|(?<user>@)(?<userQuery>[^@#\r\n]{0,40}))$",
        RegexOptions.CultureInvariant);

    private static readonly HashSet<Key> ExtendedKeys = new()
    {
        Key.RightCtrl, Key.RightAlt, Key.LWin, Key.RWin, Key.Apps,
        Key.Insert, Key.Delete, Key.Home, Key.End, Key.PageUp, Key.PageDown,
        Key.Left, Key.Right, Key.Up, Key.Down, Key.NumLock, Key.PrintScreen, Key.Divide,
    };

    private static readonly TimeSpan TypingSendInterval = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Each tuple is page title, group heading, and a space-separated list of search keywords.
    /// </summary>
    private static readonly (string, string, string)[] SettingsPages =
    {
        (Localization.T("个人资料"), Localization.T("用户设置"), Localization.T("头像 昵称 简介 颜色 资料 横幅")),
        (Localization.T("账号与安全"), Localization.T("用户设置"), Localization.T("密码 登录 账号 安全")),
        (Localization.T("语音与视频"), Localization.T("应用设置"), Localization.T("设备 麦克风 扬声器 耳机 输入 输出 摄像头 共享 编码 降噪")),
        (Localization.T("外观与聊天"), Localization.T("应用设置"), Localization.T("主题 字体 字号 显示 成员 外观 聊天 font")),
        (Localization.T("通知"), Localization.T("应用设置"), Localization.T("通知 提醒 消息")),
        (Localization.T("语言"), Localization.T("应用设置"), Localization.T("语言 中文 英文 language English system")),
        (Localization.T("账号同步与收件箱"), Localization.T("应用设置"), Localization.T("同步 草稿 通知 账号")),
        (Localization.T("存储与缓存"), Localization.T("应用设置"), Localization.T("图片 缓存 头像 横幅 空间 清理")),
        (Localization.T("本地录制"), Localization.T("应用设置"), Localization.T("录音 录屏 屏幕共享 保存 路径 文件夹")),
        (Localization.T("提示音"), Localization.T("应用设置"), Localization.T("声音 音效 提示音 音量 试听")),
        (Localization.T("快捷键"), Localization.T("应用设置"), Localization.T("键盘 按键 快捷键")),
        (Localization.T("关于 Cydario"), Localization.T("Windows 客户端"), Localization.T("版本 更新 日志 关于 Windows")),
    };

    /// <summary>
    /// A null payload is never current; otherwise its communityId, read through Json.Int with
    /// fallback argument 0, must equal _communityId.
    /// </summary>
    private bool IsCurrentCommunityPayload(JsonNode? payload) =>
        payload is not null && Json.Int(payload["communityId"], 0) == _communityId;

    /// <summary>
    /// Host children that are not in rows keep their place, and the listed rows are appended after
    /// them in the given order. Ids without a row are skipped, and rows whose id is missing from
    /// order stay removed. For example, rows 1, 2 and 3 with order [3, 1] leave row 3 then row 1,
    /// and row 2 is gone.
    /// </summary>
    internal static void ReorderRows(Panel host, Dictionary<int, UIElement> rows, IEnumerable<int> order)
    {
        // Removing every row first means re-adding never finds a row already in the panel.
        foreach (UIElement row in rows.Values)
            host.Children.Remove(row);
        foreach (int id in order)
        {
            if (rows.TryGetValue(id, out UIElement? row))
                host.Children.Add(row);
        }
    }

    internal static JsonNode ValidateSyncData(JsonNode? data)
    {
        // The node is returned unchanged only if it is an object whose preferences and drafts are
        // both arrays; anything else throws with a localized message.
        if (data is not JsonObject || data["preferences"] is not JsonArray || data["drafts"] is not JsonArray)
            throw new InvalidOperationException(Localization.T("服务器返回的同步数据不完整。请重新打开云同步设置。"));
        return data;
    }

    private bool IsCurrentCommunity(JsonNode? community) =>
        community is not null && Json.Int(community["id"], 0) == _communityId;

    /// <summary>
    /// Highest position comes first, and ties go to the higher id; positions/ids (5,2), (5,7),
    /// (1,3) sort as 7, 2, 3. Null array entries are dropped by OfType.
    /// </summary>
    internal static JsonNode[] SortedRoles(JsonNode snapshot) =>
        Json.Arr(snapshot["roles"]).OfType<JsonNode>()
            .OrderByDescending(item => Json.Int(item["position"], 0))
            .ThenByDescending(item => Json.Int(item["id"], 0))
            .ToArray();

    /// <summary>
    /// Watches the surface's Visibility. Hiding it hides its floating window if one exists. The
    /// first time it becomes visible, the surface is taken out of its parent panel and wrapped in a
    /// floating window that is reused after that.
    /// </summary>
    private void RegisterFloatingSurface(FrameworkElement surface, Func<string> title, double width, double height, Action close, double minWidth = 360, FrameworkElement? headerActions = null)
    {
        DependencyPropertyDescriptor.FromProperty(VisibilityProperty, surface.GetType()).AddValueChanged(surface, (_, _) =>
        {
            if (surface.Visibility != Visibility.Visible)
            {
                if (_floatingSurfaces.TryGetValue(surface, out FixedSurface? shown))
                    shown.Hide();
                return;
            }
            // A docked drawer stays inline and is never floated.
            if (surface == DrawerPanel && _drawerDocked) return;
            if (!_floatingSurfaces.TryGetValue(surface, out FixedSurface? floating))
            {
                (surface.Parent as Panel)?.Children.Remove(surface);
                // Set explicitly so the surface keeps binding to _vm after leaving its original
                // parent.
                surface.DataContext = _vm;
                floating = CreateFloatingSurface(title(), surface, width, height, close, minWidth);
                floating.HeaderActions = headerActions;
                _floatingSurfaces.Add(surface, floating);
            }
            // title is called again on every show, so a changed title is picked up.
            floating.Title = title() + " · Cydario";
            // The window only appears while the main window and Workspace are both visible.
            if (IsVisible && Workspace.Visibility == Visibility.Visible)
                floating.Show();
        });
    }

    private bool IsOwnId(JsonNode? id) => Json.Int(id, 0) == _ownId;

    private void ChannelActivityPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // While the activity panel is visible, the members header button is disabled and the
        // member rail and video layout are recomputed.
        HeaderMembersButton.IsEnabled = !ChannelActivityPanel.IsVisible;
        ApplyMemberRail(MemberRailPreference);
        UpdateVideoPresentation();
    }

    private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Hiding the window during a connection changes _loginAttemptVersion, so the running
        // attempt no longer matches it.
        if (_connecting && !IsVisible)
            _loginAttemptVersion++;
    }

    private void LoginPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A login panel hidden while the login is committing does not count as leaving the
        // attempt.
        if (_connecting && !_loginCommitting && !LoginPanel.IsVisible)
            _loginAttemptVersion++;
    }

    private bool IsVideoEnlarged() => _videoLevel == 2;

    private void MarkRead_Tick(object? sender, EventArgs e)
    {
        MarkVisibleReadAsync();
    }

    private void LoginField_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateRememberedLogin();
    }

    private void MessageViewport_MouseDown(object sender, MouseButtonEventArgs e)
    {
        CancelMessageViewportRestore();
    }

    private void MessageViewport_TouchDown(object? sender, TouchEventArgs e)
    {
        CancelMessageViewportRestore();
    }

    private void Messages_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Any message hides the empty placeholder at once.
        if (_vm.Messages.Count > 0)
        {
            EmptyMessages.Visibility = Visibility.Collapsed;
            return;
        }
        // During a channel switch an empty list leaves the placeholder as it is.
        if (!_switchingChannel)
            UpdateEmpty();
    }

    /// <summary>
    /// Shows the empty-channel placeholder while a channel is open and holds no message.
    /// </summary>
    private void UpdateEmpty() =>
        EmptyMessages.Visibility = _channelId != 0 && _vm.Messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void UiTimer_Tick(object? sender, EventArgs e)
    {
        // Every subsystem, the tray's voice and unread state included, is ticked on each timer
        // event before the engine text is refreshed.
        TickVoicePanel();
        TickNotices();
        TickNotificationMutes();
        RefreshTrayStatus();
        TickCustomStatus(null);
        CheckBookmarkReminders(null, true);
        TickStateSync();
        TickSlowMode();
        ExpireTyping(DateTime.UtcNow);
        // Statistics exist only while a voice session reports capture; otherwise the fixed
        // native-interface text is shown.
        CaptureStatistics? stats = _voice?.CaptureStatistics;
        if (stats is not null)
        {
            // The encoder name loses its "h264_" prefix and is upper-cased, so h264_abc shows as
            // ABC; frames per second have no decimals and bitrate one, so 59.6 and 8.34 show as 60
            // and 8.3.
            _vm.EngineText = Localization.F("{0} · 显卡编码\n{1:F0} 帧/秒 · {2:F1} Mbps\n共享独立于窗口运行",
                stats.Encoder.Replace("h264_", "").ToUpperInvariant(), stats.FramesPerSecond, stats.MegabitsPerSecond);
            return;
        }
        _vm.EngineText = Localization.T("Windows 原生界面\n屏幕共享使用显卡编码");
    }

    /// <summary>
    /// Requires exactly seven characters: '#' then six hex digits in either case. "#1a2B3c" passes,
    /// while "#fff" and null fail.
    /// </summary>
    internal static bool IsHexColor(string? value) =>
        value is { Length: 7 } && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);
}
