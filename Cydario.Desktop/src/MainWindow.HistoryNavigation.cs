/*
 * Handles keyboard navigation and message shortcuts for the main window, retries a dropped voice
 * connection, and draws the emoji, inspection and audit settings pages. Alt+Left/Right goes
 * through NavigateHistoryAsync, which rebuilds the navigation catalog from two fresh server
 * queries and moves the history cursor only after navigation has finished. The flags
 * _replayingHistory and _recoveringVoice stop a second run of their method from starting while one
 * is already in progress. Voice recovery captures _token and stops as soon as the session token or
 * the wanted channel changes.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

public partial class MainWindow : Window {
    /// <summary>
    /// A target of 0 stands for the friends view and needs no catalog lookup. Any other id is
    /// looked up among the entries built from the current community structure and DMs.
    /// </summary>
    private async Task NavigateHistoryAsync(bool forward) {
        if (_navigating || _replayingHistory || _channelHistory.Target(forward) is not { } target) return;
        _replayingHistory = true;
        try {
            if (target == 0) { await ShowFriendsAsync(); _channelHistory.Move(forward); return; }
            var structure = await _server!.QueryAsync("communities.sync");
            var dms = await _server.QueryAsync("dms.get");
            // Entries of kind "server" are skipped, so an id that matches a server is never opened
            // as a channel.
            var entry = NavigationCatalog.Build(structure, dms, _users.ToDictionary(p => p.Key, p => Json.Str(p.Value["name"])), _unread)
                .FirstOrDefault(e => e.Id == target && e.Kind != "server");
            // Returning here skips Move, so the history position stays where it was when the
            // channel has gone.
            if (entry is null) { Notice(Localization.T("原频道已不存在或权限已变更。")); return; }
            await NavigateEntryAsync(entry);
            _channelHistory.Move(forward);
        } finally { _replayingHistory = false; UpdateMainShell(); }
    }

    private async Task<bool> HandleNavigationKeys(Key key, ModifierKeys modifiers, KeyEventArgs e) {
        if (modifiers == ModifierKeys.Alt && key is Key.Left or Key.Right) {
            e.Handled = true;
            await Safe(() => NavigateHistoryAsync(key == Key.Right)); return true;
        }
        if (modifiers == ModifierKeys.Alt && key is Key.Up or Key.Down) {
            e.Handled = true;
            var rows = _vm.Channels.ToArray(); var index = Array.FindIndex(rows, r => r.Id == _channelId);
            // The row count is added before the modulo so the index never goes negative. With 5
            // rows at index 0, Up gives (0+4+5)%5 = 4, which wraps to the last row. With no
            // current match (index -1), Down gives (-1+1+5)%5 = 0, the first row.
            if (rows.Length > 0) await Safe(() => SelectChannelAsync(rows[(index + (key == Key.Down ? 1 : rows.Length - 1) + rows.Length) % rows.Length]));
            return true;
        }
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Alt) && key is Key.Up or Key.Down) {
            // Only communities the user has joined take part in this cycling. The wrap-around
            // arithmetic is the same as for channels.
            var rows = _vm.Communities.Where(c => c.IsMember).ToArray(); var index = Array.FindIndex(rows, c => c.Id == _communityId);
            if (rows.Length > 0) CommunityList.SelectedItem = rows[(index + (key == Key.Down ? 1 : rows.Length - 1) + rows.Length) % rows.Length];
            return true;
        }
        // The remaining shortcuts apply only while the message list has focus, no text box is
        // focused, and a message is selected.
        if (!MessageList.IsKeyboardFocusWithin || Keyboard.FocusedElement is TextBox || MessageList.SelectedItem is not MessageItem selected) return false;
        if (modifiers == ModifierKeys.Control && key == Key.C) { Clipboard.SetText(selected.Text); return true; }
        if (modifiers != ModifierKeys.None) return false;
        switch (key) {
            case Key.R: SetReply(selected); return true;
            case Key.E when selected.CanEdit: BeginMessageEdit(selected); return true;
            // Needs the PIN_MESSAGES permission on the message's own channel. The request sends
            // the opposite of the current pinned state, so the key toggles the pin.
            case Key.P when CanManageChannel(Json.Int(selected.Data["channelId"]), "PIN_MESSAGES"):
                e.Handled = true;
                await Safe(async () => await _server!.MutateAsync("messages.togglePin", new { messageId = selected.Id, pinned = !selected.Pinned })); return true;
            // Deletion is allowed for messages the user can edit or with MANAGE_MESSAGES. It runs
            // only after the confirmation, which shows the message text.
            case Key.Back when selected.CanEdit || CanManageChannel(Json.Int(selected.Data["channelId"]), "MANAGE_MESSAGES"):
                ConfirmAction(Localization.T("删除这条消息"), Localization.T("删除后无法恢复。\n") + selected.Text, async () => { await _server!.MutateAsync("messages.delete", new { messageId = selected.Id }); CloseDrawer(); });
                return true;
            default: return false;
        }
    }
    /// <summary>
    /// The loop keeps trying while the app is running, the session token is unchanged and this
    /// channel is still the one the user wants. It returns early if the server is offline or voice
    /// is already connected here, unless forceTokyo is set.
    /// </summary>
    private async Task RecoverVoiceAsync(ChannelItem channel, bool forceTokyo = false) {
        if (_recoveringVoice || _exit || !ReferenceEquals(_desiredVoiceChannel,channel)) return;
        var token = _token;
        _recoveringVoice = true;
        try {
            // Keep retrying while the user still wants to be in this channel and the session is unchanged.
            for (var attempt = 0; !_exit && _token == token && ReferenceEquals(_desiredVoiceChannel, channel);) {
                if (_server?.Connected != true) return;
                if (!forceTokyo && _voice?.ChannelId == channel.Id && _voice.IsConnected) return;
                _vm.VoiceStatus = Localization.T("正在恢复语音连接…");
                await Task.Delay(VoiceRecoveryTiming.RetryDelay(attempt));
                // State is checked again after the delay, because the user or the session may have
                // changed while it was waiting.
                if (_exit || _token != token || !ReferenceEquals(_desiredVoiceChannel, channel) || _server?.Connected != true) return;
                // While another join is in progress this round only counts as an attempt, so the
                // next delay is chosen by the higher attempt number.
                if (!_joiningVoice) {
                    await JoinVoiceAsync(channel, forceTokyo, true);
                    if (_voice?.ChannelId == channel.Id && _voice.IsConnected) { _vm.VoiceStatus = Localization.T("语音已连接"); return; }
                }
                attempt++;
            }
        } finally { _recoveringVoice = false; }
    }
    private async Task RenderEmojiManagementAsync(Panel panel){
        UiKit.Heading(panel,Localization.T("自定义表情"),Localization.T("把你们喜欢的图片做成聊天表情。"));
        // Accepts at most 20 files and cuts each name to 32 characters, so a 40-character file
        // name keeps its first 32. Every file is uploaded first, then all are added in one
        // emojis.add call, then the page is redrawn.
        UiKit.Button(panel,Localization.T("上传表情图片"),async()=>{var d=new OpenFileDialog{Title=Localization.T("添加表情"),Filter=Localization.T("图片|*.png;*.gif;*.webp;*.jpg"),Multiselect=true};if(d.ShowDialog(this)!=true)return;if(d.FileNames.Length>20)throw new ArgumentException(Localization.T("一次最多上传 20 张表情图片。"));var uploads=new JsonArray();foreach(var path in d.FileNames){var name=Path.GetFileNameWithoutExtension(path);if(name.Length>32)name=name[..32];uploads.Add(new JsonObject{["fileId"]=await UploadAsync(path),["name"]=name});}await _server!.MutateAsync("emojis.add",uploads);await RenderCommunitySettingsAsync(Localization.T("自定义表情"));},true);
        // The emoji list is cloned before caching, because a JsonNode can belong to only one
        // parent.
        var emojis=await _server!.QueryAsync("emojis.getAll");_bootstrap["emojis"]=emojis?.DeepClone();
        // Saving a name updates it in place without a redraw. Deleting an emoji redraws the whole
        // settings page.
        foreach(var emoji in Json.Arr(emojis).Where(e=>e!=null).Cast<JsonNode>()){var card=new StackPanel{};card.Children.Add(new RemoteImage{File=emoji["file"],Width=56,Height=56,HorizontalAlignment=HorizontalAlignment.Left});var name=UiKit.Input(card,Localization.T("表情名称"),Json.Str(emoji["name"]),32);UiKit.Button(card,Localization.T("保存名称"),async()=>{await _server.MutateAsync("emojis.update",new{id=Json.Int(emoji["id"]),name=name.Text.Trim()});Notice(Localization.T("表情名称已保存。"));},false);UiKit.Button(card,Localization.T("删除表情"),async()=>{await _server.MutateAsync("emojis.delete",new{id=Json.Int(emoji["id"])});await RenderCommunitySettingsAsync(Localization.T("自定义表情"));},false);panel.Children.Add(UiKit.Card(card));}
    }
    private void ShowInspectionList(){
        SettingsBody.Children.Clear();var panel=SettingsBody;UiKit.Heading(panel,Localization.T("服务器巡查"),Localization.T("查看文字频道会进入管理员巡查模式并记录操作。加入语音前需要明确加入服务器。"));
        foreach(var community in _vm.Communities)UiKit.Button(panel,community.Name+(community.IsMember?Localization.T(" · 已加入"):Localization.T(" · 未加入")),()=>InspectCommunityAsync(community.Id),false);
    }
    /// <summary>
    /// If "entries" reads as empty, the response itself is treated as the list. The next cursor is
    /// cloned into the button's closure, and the earlier-logs button reloads the panel with that
    /// cursor.
    /// </summary>
    private async Task ShowAuditAsync(JsonNode? cursor=null){var panel=SettingsBody;panel.Children.Clear();UiKit.Heading(panel,Localization.T("审计日志"),Localization.T("只读；按最近记录逐页加载。"));var entries=(await _server!.QueryAsync("audit.entries",cursor==null?null:new{cursor}))!;foreach(var entry in Json.Arr(Json.Str(entries["entries"])=="" ? entries : entries["entries"])) UiKit.Row(panel,Json.Str(entry?["action"],Localization.T("(日志)")),Json.Str(entry?["actorName"],"System")+" · "+Json.Str(entry?["createdAt"]),Json.Str(entry?["metadata"]),content:Json.Str(entry?["metadata"]));if(Json.Str(entries["nextCursor"])!=""){var next=entries["nextCursor"]!.DeepClone();UiKit.Button(panel,Localization.T("加载更早的日志"),()=>ShowAuditAsync(next));}}
}
