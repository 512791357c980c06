/*
 * Edits a community role through a settings form and runs the message composer's mention picker
 * and per-channel drafts. The role form sends create, update, assign and delete mutations, then
 * refreshes the structure and redraws the settings page. A draft is a snapshot of the composer's
 * text, mentions, attachments and reply state. It is stored under its channel in two settings maps
 * (full draft and text only), and a restartable timer saves them and starts a cloud sync. While a
 * draft is restored, _switchingChannel is set, so RememberComposerDraft returns early instead of
 * storing a half-built draft.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Cydario.Core;
using static Cydario.Core.Localization;
using MediaColor = System.Windows.Media.Color;
using Path = System.IO.Path;

namespace Cydario.Desktop;
public partial class MainWindow : Window
{
    void EditScopedRole(int communityId, JsonNode data, JsonNode? role, Panel? inline = null)
    {
        // Draws into the given inline panel when there is one; otherwise it opens a new settings
        // page.
        var p = inline ?? BeginSettingsPage(T("社区身份组"));
        UiKit.Heading(p, T("编辑身份组"), T("层级数值越高，管理顺序越高；只能管理低于自己的身份组。"));
        var name = UiKit.Input(p, T("名称"), role is null ? "" : Json.Str(role["name"], ""), 26);
        var color = UiKit.Input(p, T("颜色"), role is null ? "#5865F2" : Json.Str(role["color"], ""), 7);
        AddColorPresets(p, color);
        // An empty color means the role uses the theme's text color.
        UiKit.Button(p, T("默认颜色（使用主题文字颜色）"), () => { color.Text = ""; return Task.CompletedTask; });
        var hoist = UiKit.Toggle(p, T("在成员列表中单独显示此身份组"), role is not null && Json.Bool(role["hoist"]));
        var ceiling = Json.Int(data["ownPosition"]);
        // The ceiling is the user's own role position. A new role defaults to one below it,
        // clamped to 1..10: a ceiling of 5 gives 4, and a ceiling of 30 gives 10.
        var position = UiKit.Input(p, T("身份组层级"), (role is null ? Math.Max(1, Math.Min(10, ceiling - 1)) : Json.Int(role["position"])).ToString(), 7);
        var mentionable = UiKit.Toggle(p, T("允许所有成员提及此身份组"), role is not null && Json.Bool(role["mentionable"]));
        var checks = new Dictionary<string, CheckBox>();
        UiKit.Heading(p, T("身份组基础权限"), null);
        var baseChecks = RenderBasePermissionChecks(p, data, role?["channelPermissions"]);
        foreach (var item in Json.Arr(data["supportedPermissions"]))
        {
            var key = Json.Str(item);
            // Two keys have fixed labels. Any other key uses the PermissionLabels entry and falls
            // back to the raw key when no label is found.
            var label = key switch { "MENTION_EVERYONE" => T("提及全体成员和所有身份组"), "MANAGE_SETTINGS" => T("管理服务器设置"), _ => PermissionLabels.FirstOrDefault(x => x.Item1 == key).Item2 ?? key };
            checks[key] = UiKit.Toggle(p, label, role is not null && Json.Arr(role["permissions"]).Any(x => Json.Str(x) == key));
            // When ownPermissions is an array, toggles for permissions the user lacks are
            // disabled. When it is missing, every toggle stays enabled.
            if (data["ownPermissions"] is JsonArray) checks[key].IsEnabled = Json.Arr(data["ownPermissions"]).Any(x => Json.Str(x) == key);
        }
        foreach (var template in Json.Arr(data["roleTemplates"]).OfType<JsonObject>())
        {
            // A template with id "member" gets the member label, and any other id gets the
            // moderator label.
            UiKit.Button(p, Json.Str(template["id"]) == "member" ? T("应用普通成员模板") : T("应用协管模板"), () =>
            {
                // Applying a template overwrites every toggle, so permissions the template does
                // not list are cleared.
                foreach (var entry in checks) entry.Value.IsChecked = Json.Arr(template["permissions"]).Any(x => Json.Str(x) == entry.Key);
                foreach (var entry in baseChecks) entry.Value.IsChecked = Json.Arr(template["channelPermissions"]).Any(x => Json.Str(x) == entry.Key);
                return Task.CompletedTask;
            });
        }
        UiKit.Button(p, T("保存更改"), async () =>
        {
            // Only positions from 1 up to ceiling minus 1 are accepted; with a ceiling of 5, that
            // is 1 to 4.
            if (!int.TryParse(position.Text, out var parsedPosition) || parsedPosition < 1 || parsedPosition >= ceiling) throw new ArgumentException(T("身份组层级必须低于你自己的最高身份组。"));
            var payload = new JsonObject { ["communityId"] = communityId, ["name"] = name.Text.Trim(), ["color"] = color.Text.Trim(), ["position"] = parsedPosition, ["hoist"] = hoist.IsChecked == true, ["mentionable"] = mentionable.IsChecked == true, ["permissions"] = Json.Node(checks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToArray()) };
            // Only an update carries roleId, and its absence goes with the create mutation.
            if (role is not null) payload["roleId"] = Json.Int(role["id"]);
            // Channel permissions are sent only when the server lists supportedChannelPermissions.
            if (data["supportedChannelPermissions"] is JsonArray) payload["channelPermissions"] = Json.Node(baseChecks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToArray());
            await _server!.MutateAsync(role is null ? "communities.roles.create" : "communities.roles.update", payload);
            await RefreshStructureAsync();
            // The page is redrawn only if the user is still viewing the same community.
            if (_communityId == communityId) await RenderCommunitySettingsAsync(T("社区身份组"));
        }, true);
        // Member assignment and deletion need an existing role, so a new role's form ends here.
        if (role is null) return;
        var roleId = Json.Int(role["id"]);
        var members = _vm.Members.Select(r => new Choice(r.Id, r.Name)).ToList();
        var member = UiKit.Select(p, T("成员"), members, members.FirstOrDefault());
        // Builds two buttons that share one handler; assign is true to add the member and false to
        // remove them.
        foreach (var assign in new[] { true, false })
            UiKit.Button(p, assign ? T("添加成员到身份组") : T("从身份组移除成员"), async () =>
            {
                if (member.SelectedItem is not Choice selected) return;
                await _server!.MutateAsync("communities.roles.assign", new { communityId, roleId, userId = selected.Id, assign });
                await RefreshStructureAsync();
                Notice(T("成员身份组已更新。"));
            });
        // Deletion goes through a confirmation, closes the drawer, then refreshes like a save
        // does.
        UiKit.Button(p, T("删除身份组…"), () => { ConfirmAction(T("删除身份组"), Json.Str(role["name"]), async () => { await _server!.MutateAsync("communities.roles.delete", new { communityId, roleId }); CloseDrawer(); await RefreshStructureAsync(); if (_communityId == communityId) await RenderCommunitySettingsAsync(T("社区身份组")); }); return Task.CompletedTask; });
    }


    /// <summary>
    /// A true result means the key was dealt with or must be left alone. During IME composition it
    /// returns true without marking the event handled.
    /// </summary>
    bool HandleMentionKey(KeyEventArgs args)
    {
        if (_composingText || args.Key == Key.ImeProcessed) return true;
        if (_mentionPopup?.IsOpen != true || _mentionChoices is null) return false;
        if (args.Key is Key.Up or Key.Down)
        {
            var count = _mentionChoices.Items.Count;
            // Wraps around: with 5 items, Down from index 4 gives 0, and Up from 0 gives (0 + 4) %
            // 5 = 4.
            _mentionChoices.SelectedIndex = (_mentionChoices.SelectedIndex + (args.Key == Key.Down ? 1 : count - 1)) % count;
            _mentionChoices.ScrollIntoView(_mentionChoices.SelectedItem);
            args.Handled = true;
            return true;
        }
        if (args.Key == Key.Escape)
        {
            CloseMentionSuggestions();
            args.Handled = true;
            return true;
        }
        // Tab or Enter picks a choice only when a MentionChoice is selected; otherwise Enter falls
        // through. An assigned _chooseMention replaces ChooseMention.
        if (args.Key is Key.Tab or Key.Enter && _mentionChoices.SelectedItem is MentionChoice member)
        {
            (_chooseMention ?? ChooseMention)(member);
            args.Handled = true;
            return true;
        }
        return false;
    }

    void ChooseMention(MentionChoice member)
    {
        // The flag marks the composer edit as a mention insertion; finally resets it and closes
        // the suggestions even if insertion throws.
        _choosingMention = true;
        try
        {
            var startIndex = _mentionStart;
            // Selects from the mention start to the caret so the insertion replaces the typed
            // query; a start of 6 and caret of 9 replaces 3 characters.
            Composer.Select(startIndex, Composer.CaretIndex - startIndex);
            var inserted = "@" + member.Name;
            InsertComposer(inserted + " ");
            // The recorded length covers "@" plus the name but not the trailing space.
            _composerMentions = [.. _composerMentions, new ComposerMention(startIndex, inserted.Length, member.Id, inserted, member.Kind)];
            RememberComposerDraft();
        }
        finally { _choosingMention = false; CloseMentionSuggestions(); }
    }

    void ComposerAdd_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        AddMenu(menu, T("上传文件"), () => Attach_Click(sender, e));
        AddMenu(menu, T("提及成员"), () => Mention_Click(sender, e));
        menu.Items.Add(new Separator());
        AddMenu(menu, T("预览消息"), () => ComposePreview_Click(sender, e));
        menu.PlacementTarget = sender as FrameworkElement;
        // The menu opens above the button that was clicked.
        menu.Placement = PlacementMode.Top;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Copies the mention and attachment lists into arrays, and keeps a reply label only when a
    /// reply is set.
    /// </summary>
    ComposerDraft CaptureComposerDraft() => new()
    {
        Text = Composer.Text,
        Mentions = _composerMentions.ToArray(),
        Attachments = _attachmentPaths.ToArray(),
        ReplyId = _replyId,
        ReplyLabel = _replyId is null ? "" : ComposerContext.Text,
        ReplyMention = _replyMention,
        ReplyMissing = _composerReplyMissing
    };

    /// <summary>
    /// Falls back to the text-only map, or empty text, when no full draft exists.
    /// </summary>
    ComposerDraft GetComposerDraft(int channel) => _settings.ChannelDrafts.GetValueOrDefault(channel) ?? new() { Text = _settings.Drafts.GetValueOrDefault(channel, "") };

    void StoreComposerDraft(int channel, ComposerDraft draft)
    {
        if (channel <= 0) return;
        // Only a text change queues a cloud draft; changes to attachments alone do not.
        if (GetComposerDraft(channel).Text != draft.Text) QueueCloudDraft(channel, draft.Text, _forumTitles.GetValueOrDefault(channel, ""), 0, draft.Mentions);
        // Empty drafts are removed from both maps, and other drafts are written to both, so the
        // maps stay in step.
        if (draft.IsEmpty)
        {
            _settings.ChannelDrafts.Remove(channel);
            _settings.Drafts.Remove(channel);
        }
        else
        {
            _settings.ChannelDrafts[channel] = draft;
            _settings.Drafts[channel] = draft.Text;
        }
        ScheduleComposerDraftSave();
    }

    /// <summary>
    /// Saves the settings' drafts one second after the last change, then pushes changed drafts
    /// and preferences to the account's cloud copy.
    /// </summary>
    void ScheduleComposerDraftSave()
    {
        // The Tick handler is attached only once, so repeated calls do not stack handlers.
        if (!_draftTimerInitialized)
        {
            _draftSaveTimer.Tick += (_, _) =>
            {
                _draftSaveTimer.Stop();
                // A failed save is logged rather than thrown, and the cloud sync still starts.
                try { _settings.Save(); } catch (Exception error) { AppLog.Write("draft-save", error.Message); }
                if (_server is { } connection) _ = SyncCloudAccountAsync(connection);
            };
            _draftTimerInitialized = true;
        }
        // Stopping and then starting restarts the wait, so a burst of edits leads to one save.
        _draftSaveTimer.Stop();
        _draftSaveTimer.Start();
    }

    void RememberComposerDraft()
    {
        // Skips storing while a draft is being restored or when no channel is open.
        if (_switchingChannel || _channelId <= 0) return;
        StoreComposerDraft(_channelId, CaptureComposerDraft());
    }

    void RestoreComposerDraft(ComposerDraft draft)
    {
        // The previous flag is kept so a nested restore does not clear it early.
        var restoring = _switchingChannel;
        _switchingChannel = true;
        try
        {
            _replyId = draft.ReplyId;
            Composer.Text = draft.Text;
            // Puts the caret at the end of the restored text.
            Composer.CaretIndex = Composer.Text.Length;
            _composerMentions = [.. draft.Mentions];
            _mentionPreviousText = draft.Text;
            CloseMentionSuggestions();
            _attachmentPaths.Clear();
            // Replaces the pending attachments with the draft's list instead of merging them.
            _attachmentPaths.AddRange(draft.Attachments);
            _composerReplyLabel = draft.ReplyLabel; _replyMention = draft.ReplyMention; _composerReplyMissing = draft.ReplyMissing;
            RefreshReplyMentionVisibility();
            RenderPendingAttachments();
        }
        finally { _switchingChannel = restoring; }
    }
}
