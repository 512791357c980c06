/*
 * Drives the account-sync pane. It loads cloud user data into the window, draws the conflict
 * choices, and settles each preference or draft conflict by keeping the device version or taking
 * the cloud one. Each small scope class captures what one button needs and reaches shared window
 * state (conflict set, pending draft entries, baselines, revision maps) through its
 * CloudSettingsScope. Every async step re-checks Current() and the conflict's Pending() after each
 * await, because the pane may be replaced or the conflict settled while a request runs.
 * CloudActionScope runs one button action at a time, using an owner token, and disables the pane's
 * controls while it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private partial class CloudSettingsScope
    {
        public SurfaceContext context;

        public MainWindow window;

        public long account;

        public string server;

        public int form;

        public Panel panel;

        public bool retired;

        public int choiceVersion;

        public StackPanel choices;

        public List<Button> controls;

        public object actionOwner;

        public CloudSettingsApi api;

        /// <summary>
        /// retired is sticky: after one failed check the result stays false, even if the settings
        /// form later matches again.
        /// </summary>
        internal bool Current()
        {
            if (!context.SameSession(window) || account != window._cloudAccountGeneration || server != window._settings.Server ||
                form != window._settingsFormGeneration || window.SettingsOverlay.Visibility != System.Windows.Visibility.Visible ||
                !window.SettingsBody.IsAncestorOf(panel)) retired = true;
            return !retired;
        }

        internal Task Retry() => LoadAsync();

        /// <summary>
        /// Bumping the version before rebuilding makes buttons from the last render carry an older
        /// number. Each preference conflict and each blocked draft gets a keep-local and a
        /// use-cloud button.
        /// </summary>
        internal void RenderChoices()
        {
            ++choiceVersion;
            choices.Children.Clear(); controls.Clear();
            UiKit.Label(choices, window._cloudStatus.Length > 0 ? window._cloudStatus : Localization.T("账号同步已启用。语言更改下次启动生效。"));
            foreach (var key in window._cloudPreferenceConflicts.ToArray())
            {
                var preference = new PreferenceChoiceScope
                {
                    preference = new PreferenceKeyScope { key = key, scope = this },
                    local = window.CurrentCloudPreferences().GetValueOrDefault(key)?.ToJsonString() ?? "null"
                };
                var label = key switch { "language" => Localization.T("语言"), "translationLanguage" => Localization.T("翻译语言"), "theme" => Localization.T("外观与聊天"), "notifications" => Localization.T("通知"), "soundEffects" => Localization.T("提示音"), "notificationMutes" => Localization.T("静音"), _ => Localization.T("其他设置") };
                UiKit.Label(choices, Localization.T("设置冲突：") + label);
                AddChoice("保留本地设置", preference.KeepLocalAsync);
                AddChoice("使用云端设置", preference.UseCloudAsync);
            }
            foreach (var pair in (window._cloudPending ?? []).ToArray())
            {
                if (pair.Value is null) continue;
                var draft = new DraftChoiceScope { pair = pair, selected = pair.Value, channel = Cydario.Core.Json.Int(pair.Value["channelId"], 0), parent = Cydario.Core.Json.Int(pair.Value["parentMessageId"], 0), scope = this };
                if (!draft.Pending()) continue;
                var channelName = Cydario.Core.Json.Str(window._allChannels.FirstOrDefault(draft.MatchesChannel)?["name"], "");
                var name = string.IsNullOrEmpty(channelName) ? Localization.T("频道") + " #" + draft.channel : channelName;
                if (draft.parent > 0) name += " · " + Localization.T("讨论串") + " #" + draft.parent;
                UiKit.Label(choices, Localization.T("未同步草稿：") + name);
                choices.Children.Add(UiKit.Text(MessageMarkup.ToMarkdown(Cydario.Core.Json.Str(pair.Value["content"], "")), 12, "#F2F3F5", false));
                AddChoice("保留本地版本并同步", draft.KeepLocalAsync);
                AddChoice("使用云端版本", draft.UseCloudAsync);
            }
        }

        /// <summary>
        /// The version is captured now, so the action runs only while this render is the newest.
        /// </summary>
        internal Button AddChoice(string label, Func<Task> action)
        {
            var button = UiKit.Button(choices, Localization.T(label), new CloudActionScope { version = choiceVersion, action = action, scope = this }.RunAsync);
            controls.Add(button);
            return button;
        }

        /// <summary>
        /// Shows a loading line, fetches the account data, applies it to the window and then draws
        /// the choices. Inbox notifications load only after that succeeded, and if they fail, an
        /// error is added below the choices already drawn.
        /// </summary>
        internal async Task LoadAsync()
        {
            if (!Current()) return;
            panel.Children.Clear();
            panel.Children.Add(UiKit.Text(Localization.T("正在加载账号同步…"), 13, "#F2F3F5"));
            var loaded = false;
            try
            {
                var data = await api.Get();
                // The pane may have been replaced while the request ran, and returning here keeps
                // a stale response from being applied or drawn.
                if (!Current()) return;
                window.ApplyCloudUserData(UserDataPayload(data));
                panel.Children.Clear();
                UiKit.Heading(panel, Localization.T("账号同步与收件箱"), Localization.T("同步语言、外观、通知和文字草稿。设备选择和编码参数保留在本机。"));
                panel.Children.Add(choices);
                RenderChoices();
                loaded = true;
            }
            catch (Exception ex) { if (!Current()) return; panel.Children.Clear(); UiKit.ShowError(panel, ex); UiKit.Button(panel, Localization.T("重试"), Retry); }
            // This line is also reached after a failed load, because the catch does not return
            // while the pane is current. The flag keeps notifications from loading under the
            // error.
            if (!loaded || !Current()) return;
            try { await api.Notifications(panel); }
            catch (Exception ex) { if (Current()) UiKit.ShowError(panel, ex); }
        }
    }

    /// <summary>
    /// One button action tied to the render that created it. version holds scope.choiceVersion from
    /// that time, so clicks from an older render are ignored.
    /// </summary>
    private sealed class CloudActionScope
    {
        public int version;

        public Func<Task> action;

        public MainWindow.CloudSettingsScope scope;

        internal async Task RunAsync()
        {
            // Newer save/compare/reset operations own the pane. Without this guard a
            // slow older request can re-enable controls and overwrite its status.
            if (!scope.Current() || version != scope.choiceVersion || scope.actionOwner != null) return;
            // While the window's own cloud save runs, the action is refused with a visible error
            // rather than queued.
            if (scope.window._cloudSaving) { UiKit.ShowError(scope.choices, new InvalidOperationException(Localization.T("操作正在进行，请稍候。"))); return; }
            // A fresh object marks this run as owner. The finally block clears ownership and
            // re-enables controls only if no other run has taken it since.
            var owner = new object(); scope.actionOwner = owner;
            foreach (var c in scope.controls) c.IsEnabled = false;
            // Choices are redrawn after the action so the list shows the state the action left.
            try { await action(); if (scope.Current()) scope.RenderChoices(); }
            catch (Exception ex)
            {
                if (scope.Current())
                {
                    scope.RenderChoices(); UiKit.ShowError(scope.choices, ex);
                    // Scrolls to the newest form error so a failure below the visible area is
                    // seen.
                    scope.choices.Children.OfType<TextBlock>().Last(t => Equals(t.Tag, "cydario-form-error")).BringIntoView();
                }
            }
            finally
            {
                if (scope.actionOwner == owner)
                {
                    scope.actionOwner = null;
                    if (scope.Current()) foreach (var c in scope.controls) c.IsEnabled = true;
                }
            }
        }
    }

    private sealed class PreferenceKeyScope
    {
        public string key;

        public MainWindow.CloudSettingsScope scope;

        /// <summary>
        /// Compares the item's key string with the captured key. A null item gives null text and so
        /// matches only a null key.
        /// </summary>
        internal bool MatchesKey(System.Text.Json.Nodes.JsonNode p)
        {
            string text;
            if (p == null)
            {
                text = null;
            }
            else
            {
                text = Cydario.Core.Json.Str(p["key"], "");
            }
            return text == key;
        }
    }

    private sealed class PreferenceChoiceScope
    {
        /// <summary>
        /// local is JSON text compared with the value CurrentCloudPreferences() returns for this
        /// key. An absent value counts as "null".
        /// </summary>
        public string local;

        public MainWindow.PreferenceKeyScope preference;

        /// <summary>
        /// The choice is valid only while the pane is current, the key is still in conflict and the
        /// current value still equals local. Any change made since drawing cancels it.
        /// </summary>
        internal bool Pending()
        {
            if (preference.scope.Current() && preference.scope.window._cloudPreferenceConflicts.Contains(preference.key))
            {
                return (preference.scope.window.CurrentCloudPreferences().GetValueOrDefault(preference.key)?.ToJsonString() ?? "null") == local;
            }
            return false;
        }

        /// <summary>
        /// Fetches first so the window holds the newest cloud revision, then drops the conflict so
        /// Flush sends the device value. The baseline reaching local is taken as the cloud's
        /// confirmation.
        /// </summary>
        internal async Task KeepLocalAsync()
        {
            if (!Pending()) return;
            var result = await preference.scope.api.Get();
            if (!Pending()) return;
            var window = preference.scope.window;
            window.ApplyCloudUserData(UserDataPayload(result));
            window._cloudPreferenceConflicts.Remove(preference.key);
            try { await preference.scope.api.Flush(); }
            finally { if (preference.scope.Current() && window._cloudPreferenceBaseline.GetValueOrDefault(preference.key) != local) window._cloudPreferenceConflicts.Add(preference.key); }
            if (!preference.scope.Current()) return;
            // After a normal return, the same check turns a silent non-confirmation into an error,
            // which the action runner displays.
            if (window._cloudPreferenceBaseline.GetValueOrDefault(preference.key) != local)
            {
                window._cloudPreferenceConflicts.Add(preference.key);
                throw new InvalidOperationException(Localization.T("云端尚未确认设置更改。本地选择已保留，请刷新后核对。"));
            }
        }

        internal async Task UseCloudAsync()
        {
            if (!Pending()) return;
            var result = await preference.scope.api.Get();
            if (!Pending()) return;
            var data = UserDataPayload(result);
            var item = Cydario.Core.Json.Arr(data["preferences"]).FirstOrDefault(preference.MatchesKey);
            var window = preference.scope.window;
            // Refuses a response whose item is missing or older than the revision the window
            // already holds. For example, revision 3 is refused when 5 is known.
            if (item == null || Cydario.Core.Json.Int(item["revision"], 0) < window._cloudPreferenceVersions.GetValueOrDefault(preference.key)) throw new InvalidOperationException(Localization.T("未取到最新的云端设置。请刷新后再选择要保留的版本。"));
            window.ApplyCloudUserData(data);
            window._cloudPreferenceConflicts.Remove(preference.key);
            window._cloudPreferenceBaseline[preference.key] = local;
            // A second pass carrying only this item runs after the conflict is cleared and the
            // baseline set, so the item is applied under the resolved state.
            window.ApplyCloudUserData(new JsonObject { ["preferences"] = new JsonArray(item.DeepClone()) });
        }
    }

    private sealed class DraftChoiceScope
    {
        /// <summary>
        /// pair.Key indexes the window's pending-draft map. selected is the exact entry that was
        /// drawn; it is compared by reference, so a replaced entry cancels the choice.
        /// </summary>
        public KeyValuePair<string, System.Text.Json.Nodes.JsonNode> pair;

        public System.Text.Json.Nodes.JsonNode selected;

        public int channel;

        /// <summary>
        /// parent 0 marks a channel composer draft; any other value marks a reply draft in a thread
        /// of that channel.
        /// </summary>
        public int parent;

        public MainWindow.CloudSettingsScope scope;

        /// <summary>
        /// Only blocked entries that are still the drawn object offer a choice.
        /// </summary>
        internal bool Pending()
        {
            if (scope.Current() && scope.window._cloudPending[pair.Key] == selected)
            {
                return Cydario.Core.Json.Bool(selected["blocked"], false);
            }
            return false;
        }

        internal bool MatchesChannel(System.Text.Json.Nodes.JsonNode c)
        {
            return Cydario.Core.Json.Int(c["id"], 0) == channel;
        }

        internal async Task KeepLocalAsync()
        {
            if (!Pending()) return;
            var result = await scope.api.Get();
            if (!Pending()) return;
            var window = scope.window;
            window.ApplyCloudUserData(UserDataPayload(result));
            // Sets the entry's expected revision to the newest one just fetched and unblocks it,
            // then persists it, so the flush sends it against that revision.
            selected["expectedRevision"] = window._cloudDraftVersions.GetValueOrDefault(pair.Key);
            selected["blocked"] = false;
            window.PersistCloudDrafts();
            try { await scope.api.Flush(); }
            finally
            {
                // If the same object is still in the map, the flush did not take it. The entry is
                // blocked and saved again, even when Flush threw.
                if (scope.Current() && window._cloudPending[pair.Key] == selected)
                {
                    selected["blocked"] = true;
                    window.PersistCloudDrafts();
                }
            }
            if (!scope.Current()) return;
            // After a normal return, an entry that is still pending becomes an error, which the
            // action runner displays.
            if (window._cloudPending[pair.Key] == selected)
            {
                selected["blocked"] = true;
                window.PersistCloudDrafts();
                throw new InvalidOperationException(Localization.T("云端尚未确认草稿同步。本地草稿已保留，请刷新后核对。"));
            }
        }

        internal async Task UseCloudAsync()
        {
            if (!Pending()) return;
            var result = await scope.api.Get();
            if (!Pending()) return;
            var data = UserDataPayload(result);
            var draft = Cydario.Core.Json.Arr(data["drafts"]).FirstOrDefault(MatchesDraft);
            var window = scope.window;
            // Refuses a missing draft, or one older than the revision the window already knows.
            if (draft == null || Cydario.Core.Json.Int(draft["revision"], 0) < window._cloudDraftVersions.GetValueOrDefault(pair.Key)) throw new InvalidOperationException(Localization.T("未取到最新的云端草稿。请刷新后再选择要保留的版本。"));
            window.ApplyCloudUserData(data);
            // ApplyCloudUserData can change the pending entry, so the choice is checked again
            // before any local draft is rewritten.
            if (!Pending()) return;
            // Apply local side effects only after the fresh server draft was fetched.
            // A failed/abandoned choice must not remove this device's local receipt.
            window._cloudPending.Remove(pair.Key);
            var (content, mentions) = window.ImportComposer(Cydario.Core.Json.Str(draft["content"], ""));
            if (parent == 0)
            {
                // Replaces only the text and mentions of the stored composer draft and keeps its
                // other fields. An empty result removes both stored forms rather than keeping
                // blanks.
                var updatedDraft = window.GetComposerDraft(channel) with { Text = content, Mentions = mentions };
                if (updatedDraft.IsEmpty) {
                    window._settings.ChannelDrafts.Remove(channel);
                    window._settings.Drafts.Remove(channel);
                }
                else {
                    window._settings.ChannelDrafts[channel] = updatedDraft;
                    window._settings.Drafts[channel] = content;
                }
                window._forumTitles[channel] = Cydario.Core.Json.Str(draft["title"], "");
                // The visible composer changes only when that channel is open.
                if (window._channelId == channel) window.RestoreComposerDraft(updatedDraft);
            }
            else if (window._threadChannelId == channel && window._threadId == parent)
            {
                var threadScope = window._threadReadScope;
                // A reply draft reaches an editor only when that exact thread is open in a live
                // read scope. Otherwise only the pending entry is dropped and saved.
                if (threadScope != null && threadScope.Current() && threadScope.ReplyEditor is { } editor)
                {
                    threadScope.ReplyDraft = threadScope.ReplyDraft with { Text = content, Mentions = mentions };
                    editor.Text = content;
                    window.StoreThreadReplyQuote(threadScope);
                }
            }
            window._settings.Save(); window.PersistCloudDrafts();
        }

        /// <summary>
        /// Missing ids read as 0, so a draft without parentMessageId matches a top-level choice.
        /// </summary>
        internal bool MatchesDraft(System.Text.Json.Nodes.JsonNode d)
        {
            if (d != null && Cydario.Core.Json.Int(d["channelId"], 0) == channel)
            {
                return Cydario.Core.Json.Int(d["parentMessageId"], 0) == parent;
            }
            return false;
        }
    }

    private sealed partial class SiteSettingsScope
    {
        public SurfaceContext context;

        public MainWindow window;

        public AdminFormApi api;

        public TextBox name;

        public TextBox description;

        /// <summary>
        /// Matches by id against the window's current community id.
        /// </summary>
        internal bool IsCurrentCommunity(CommunityItem c)
        {
            return c.Id == window._communityId;
        }
    }
}
