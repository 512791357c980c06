/*
 * Keeps the window's channel lists, attachment views and downloads in line with what the current
 * user may still see, and also supplies a formatting help dialog and text for failed forwards. A
 * permission snapshot enters through ApplyImmediateDiscussionPermissions. It raises access-lost
 * events and closes denied media, previews and downloads through CloseDeniedAttachmentOperations.
 * It then calls RevokeMessageChannel for every channel row that can no longer be kept.
 * RevokeMessageChannel purges per-channel caches, counters, drafts and uploads, recurses into
 * child channels, and resets the open conversation when that channel is the one removed. Downloads
 * are keyed by connection, user, channel, message and file, and the channel paths only cancel
 * entries for the current server and own user.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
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
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using System.Windows.Media.Media3D;
using HtmlAgilityPack;
using Cydario.Core;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using XamlAnimatedGif;
using DColor = System.Drawing.Color;
using DFont = System.Drawing.Font;
using DFontStyle = System.Drawing.FontStyle;
using DPoint = System.Drawing.Point;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs against one message's current file list. A download for that message is cancelled when
    /// files is null, or when it targets a positive file id that is absent from files. A key with a
    /// file id of 0 or less survives as long as files is non-null.
    /// </summary>
    void ReconcileOpenAttachment(int channelId, int messageId, JsonArray files)
    {
        RetireInlineAttachments(attachment => AttachmentMissing(attachment, channelId, messageId, files));
        // ToArray takes a snapshot, so the loop does not depend on the dictionary staying
        // unchanged while transfers are cancelled.
        foreach (var (key, transfer) in _attachmentDownloads.ToArray()) {
            // Skips downloads that belong to another connection, another user or another message.
            if (key.Connection != _server || key.UserId != _ownId ||
                key.ChannelId != channelId || key.MessageId != messageId) {
                continue;
            }
            if (files == null || (key.FileId > 0 && !HasAttachment(files, key.FileId))) {
                transfer.CancelUnavailable();
            }
        }
        if (AttachmentMissing(_lightboxAttachment, channelId, messageId, files)) {
            _closeMedia?.Invoke();
        }
        if (AttachmentMissing(_attachmentPreview, channelId, messageId, files)) {
            CloseModal();
        }
    }

    bool MessageChannelRevoked(int channelId) => _revokedMessageChannels.Contains(channelId);
    /// <summary>
    /// Decides whether a channel row survives a snapshot, reading
    /// permissions[id].permissions.VIEW_CHANNEL. Private discussions need an explicit true. A
    /// non-DM voice channel is always kept. Other rows are kept unless the flag is a readable
    /// boolean false. Example: {"7":{"permissions":{"VIEW_CHANNEL":false}}} drops channel 7, while
    /// channel 8 with no entry stays.
    /// </summary>
    static bool CanRetainChannel(JsonNode channel, JsonNode? permissions)
    {
        var viewNode = permissions?[Json.Int(channel["id"], 0).ToString()]
            ?[$"permissions"]?["VIEW_CHANNEL"];
        if (channel["privateDiscussion"] is JsonObject) {
            // Ordinary unresolved rows keep the compatibility fallback below,
            // but private rows ignore it.
            return Json.Bool(viewNode, false);
        }
        if (Json.Str(channel["type"], "") == "VOICE" && !Json.Bool(channel["isDm"], false)) {
            return true;
        }
        if (viewNode is not JsonValue value || !value.TryGetValue<bool>(out var visible)) {
            return true;
        }
        return visible;
    }

    /// <summary>
    /// Returns false while reconnecting or after a revoke. Ordinary attachments from channels
    /// without a private discussion, including channels missing from _allChannels, defer to
    /// ChannelAllows. Private attachments or private discussions need a positive id and an explicit
    /// VIEW_CHANNEL true in the bootstrap permissions, so a missing entry denies.
    /// </summary>
    internal bool CanViewAttachmentSource(AttachmentItem attachment, int channelId)
    {
        if (_reconnecting || MessageChannelRevoked(channelId))
            return false;
        var channel = _allChannels.FirstOrDefault(row => Json.Int(row["id"], 0) == channelId);
        if (!Json.Bool(attachment.Data["_privateAttachment"], false) &&
            channel?["privateDiscussion"] is null)
            return ChannelAllows(channelId, "VIEW_CHANNEL");
        return channelId > 0 &&
            _bootstrap?["channelPermissions"]?[channelId.ToString()]?["permissions"] is { } permissions &&
            Json.Bool(permissions["VIEW_CHANNEL"], false);
    }

    /// <summary>
    /// Media and preview channel ids of 0 or less mean nothing is open, and they are never passed
    /// to the predicate.
    /// </summary>
    void CloseDeniedAttachmentOperations(Func<int, bool> denied)
    {
        RetireInlineAttachments(attachment => denied(attachment.SourceChannelId));
        if (_mediaSourceChannel > 0 && denied(_mediaSourceChannel)) {
            _closeMedia?.Invoke();
        }
        if (_attachmentPreviewChannel > 0 && denied(_attachmentPreviewChannel)) {
            CloseModal();
        }
        CancelChannelAttachmentDownloads(denied);
    }

    /// <summary>
    /// When a connection ends, its downloads are cancelled with Cancel rather than
    /// CancelUnavailable. Inline attachments, the lightbox and the preview are closed whatever
    /// connection they came from.
    /// </summary>
    void RetireConnectionAttachments(ServerConnection connection)
    {
        foreach (var (key, transfer) in _attachmentDownloads.ToArray()) {
            if (key.Connection == connection) {
                transfer.Cancel();
            }
        }
        RetireInlineAttachments(_ => true, false);
        if (_lightboxAttachment is not null) {
            _closeMedia?.Invoke();
        }
        if (_attachmentPreview is not null) {
            CloseModal();
        }
    }


    void RevokeMessageChannel(int channel)
    {
        // Non-positive ids are ignored. Add returning false makes a repeat revocation a no-op,
        // which also ends recursion through child channels.
        if (channel <= 0 || !_revokedMessageChannels.Add(channel)) return;
        _sendErrors.Remove(channel);
        foreach (var key in _attachmentUploads.Keys.Where(key => key.Channel == channel).ToArray())
            _attachmentUploads.Remove(key);
        MessageChannelAccessLost?.Invoke(channel);
        RetireInlineAttachments(att => att.SourceChannelId == channel);
        CancelChannelAttachmentDownloads(id => id == channel);
        _messageChannelAccessRevision++;
        (_bootstrap?["channelPermissions"] as JsonObject)?.Remove(channel.ToString());
        _cancelQuickSwitcher?.Invoke();
        InvalidateMessageSearchAccess();
        if (_olderMessagePage?.Channel == channel) _olderMessagePage = null;
        InvalidateRetainedMessagePage(channel, true);
        _messageChanges.InvalidateChannel(channel);
        _messageViewports.Remove(channel);
        _arrivedWhileReading.Remove(channel);
        _unread.Remove(channel);
        _mentions.Remove(channel);
        _mentionReadStates.Remove(channel);
        // Whether the row was a private discussion, and which rows name it as their parent, must
        // be read before RemoveAll deletes the row.
        var removedParentIsPrivate = _allChannels.Any(row => Json.Int(row["id"], 0) == channel &&
            row["privateDiscussion"] is not null);
        var removedChildren = _allChannels.Where(row => Json.Int(row["parentId"], 0) == channel)
            .Select(row => Json.Int(row["id"], 0)).ToArray();
        _allChannels.RemoveAll(row => Json.Int(row["id"], 0) == channel);
        // The view-model removal runs with _loadingChannels forced true. The finally block
        // restores the prior value even if the removal throws.
        var visibleLoadState = _loadingChannels;
        _loadingChannels = true;
        try {
            var visible = _vm.Channels.FirstOrDefault(c => c.Id == channel);
            if (visible is not null) _vm.Channels.Remove(visible);
        } finally { _loadingChannels = visibleLoadState; }
        ClearDiscussionSidebarChannel(channel);
        if (removedParentIsPrivate) ForgetPrivateDiscussionDraft(channel);
        // Children are revoked after the parent row is gone, and each child repeats the whole
        // purge for its own children.
        foreach (var childId in removedChildren) RevokeMessageChannel(childId);
        RemoveRevokedGroupConversation(channel);
        if (_mediaSourceChannel == channel || _channelId == channel) _closeMedia?.Invoke();
        if (_attachmentPreviewChannel == channel) CloseModal();
        // Only when the removed channel is open is the visible conversation reset. Pending
        // restores and holds are cancelled, the menu is closed, the channel ids are zeroed, and
        // the lists, header, draft and composer are cleared.
        if (_channelId == channel) {
            // Advance the load generation so any number of already-started
            // profile/load awaits cannot publish after the synchronous purge.
            _loadGeneration++;
            CancelMessageViewportRestore();
            CancelMessageHold();
            _messageActionMenu?.SetCurrentValue(System.Windows.Controls.ContextMenu.IsOpenProperty, false);
            _channelId = 0;
            _threadChannelId = 0;
            CloseDrawer();
            CloseModal();
            // Edit state is keyed by message id, so it is dropped for every message in the main
            // and thread lists before those lists are cleared.
            foreach (var retained in _vm.Messages.Concat(_threadMessages)) {
                _messageEdits.Remove(retained.Id);
                _messageEditMentions.Remove(retained.Id);
                _messageEditExpected.Remove(retained.Id);
            }
            _vm.Messages.Clear(); _threadMessages.Clear(); _typingUsers.Clear(); _vm.TypingText = "";
            _vm.ChannelName = _vm.ChannelTopic = _vm.ChannelSymbol = "";
            _settings.ChannelDrafts.Remove(channel); _settings.Drafts.Remove(channel);
            RestoreComposerDraft(new()); ChannelContent.Visibility = Visibility.Collapsed;
            JumpLatest.Visibility = Visibility.Collapsed; RefreshComposerAccess();
        }
    }

    void CancelChannelAttachmentDownloads(Func<int, bool> matches)
    {
        foreach (var (key, transfer) in _attachmentDownloads.ToArray()) {
            // Only downloads for the current server and own user with a positive channel id are
            // offered to the predicate.
            if (key.Connection == _server && key.UserId == _ownId &&
                key.ChannelId > 0 && matches(key.ChannelId)) {
                transfer.CancelUnavailable();
            }
        }
    }

    void ShowMessageFormattingHelp()
    {
        // The cast assumes OpenModal returns a Panel as its content host, and the three text
        // blocks are stacked into it in order.
        var panel = (Panel)OpenModal(Localization.T("文字格式"), 440);
        var intro = new TextBlock
        {
            Text = Localization.T("在消息中输入这些符号即可使用格式。"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        };
        intro.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        panel.Children.Add(intro);
        var rules = new TextBlock
        {
            Text = Localization.T("**粗体**  *斜体*  __下划线__\n~~删除线~~  ||剧透||\n[链接文字](https://example.com)\n# 一级标题\n## 二级标题\n### 三级标题\n-# 小字说明\n- 列表项\n1. 编号项\n> 引用\n`代码`\n```\n多行代码\n```"),
            TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Cascadia Code, Consolas"),
            Margin = new Thickness(0, 0, 0, 16)
        };
        rules.SetResourceReference(TextBlock.FontSizeProperty, "MessageFontSize");
        rules.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        panel.Children.Add(rules);
        var note = new TextBlock
        {
            Text = Localization.T("标题、小字、列表和引用的符号放在行首，符号后加一个空格。代码内的格式符号仅按文字显示。"),
            TextWrapping = TextWrapping.Wrap
        };
        note.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        panel.Children.Add(note);
        var footer = new StackPanel { Margin = new Thickness(24, 8, 24, 16) };
        // IsCancel makes Escape raise Click as well, so both paths close the dialog through
        // CloseModal.
        var close = new Button
        {
            Content = Localization.T("知道了"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 100
        };
        close.Click += (_, _) => CloseModal();
        footer.Children.Add(close);
        SetModalFooter(footer);
    }

    /// <summary>
    /// Null means the target was not sent yet. Known RPC codes map to fixed texts, while
    /// rate-limit, unauthorized and session-replaced failures use UserError.Format. Any other code
    /// or exception is reported as unconfirmed, and the user is asked to retry that target.
    /// </summary>
    static string ForwardFailureText(Exception? failure) => failure switch
    {
        null => Localization.T("尚未发送"),
        RpcException rpc => rpc.Code switch
        {
            "FORBIDDEN" => Localization.T("无权读取原消息或向此目标转发。"),
            "NOT_FOUND" => Localization.T("原消息或转发目标已不存在。"),
            "BAD_REQUEST" or "CONFLICT" or "PAYLOAD_TOO_LARGE" or "UNPROCESSABLE_CONTENT" =>
                Localization.T("服务器拒绝了这次转发，请检查原消息和目标。"),
            "TOO_MANY_REQUESTS" or "UNAUTHORIZED" => UserError.Format(failure),
            _ => Localization.T("转发结果暂未确认，请重试此目标。")
        },
        SessionReplacedException => UserError.Format(failure),
        _ => Localization.T("转发结果暂未确认，请重试此目标。")
    };

    /// <summary>
    /// Clicks whose sender does not resolve to a message, or whose entry is no longer current, are
    /// ignored. Otherwise opening the source runs inside Safe, since this async void handler has no
    /// caller to observe errors.
    /// </summary>
    async void ForwardSource_Click(object sender, RoutedEventArgs e)
    {
        var message = MessageFrom(sender);
        if (message is null || !MessageEntryCurrent(message)) {
            return;
        }
        await Safe(() => OpenForwardSourceAsync(message.Id));
    }
}
