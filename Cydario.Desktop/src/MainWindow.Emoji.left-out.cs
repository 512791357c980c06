// Left out of the build (see the README): MainWindow members from MainWindow.Emoji.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed partial class EmojiPreviewState
    {
        internal void Refresh()
        {
            // The preview counts as ready only when the state is Ready and a Source exists. Any
            // other case, including Ready with no image, shows the placeholder. Only the Loading
            // state gets the loading text; every other non-ready state gets the unavailable text.
            bool ready = image.PreviewState == RemoteImage.PlainPreviewState.Ready && image.Source is not null;
            placeholder.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
            status.Text = image.PreviewState == RemoteImage.PlainPreviewState.Loading ? Cydario.Core.Localization.T("正在加载预览…") : Cydario.Core.Localization.T("图片暂不可用");
            status.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
            // When ready, screen readers get a fixed preview name; otherwise they get the same
            // text as the visible status.
            AutomationProperties.SetName(row, ready ? Cydario.Core.Localization.T("表情图片预览") : status.Text);
        }

        internal void PreviewStateChanged(object sender, EventArgs e) { Refresh(); }
    }
    private sealed partial class ThreadAccessScope
    {
        public ThreadReadScope scope;
        public JsonNode state;
        public MainWindow owner;
        public int messageId;
        public bool updating;
        public ServerConnection connection;
        public int channelId;
        public int readVersion;

        internal bool IsReadable()
        {
            return scope.Current() && !scope.RootDeleted && !scope.ReadDenied;
        }

        internal void ShowAccessNotice(string text)
        {
            TextBlock notice = scope.AccessNotice;
            if (notice is null) { return; }
            notice.Text = text;
            notice.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        internal bool AcceptsState(JsonNode candidate)
        {
            // A candidate is rejected when no reply access can be read from it. A missing revision
            // reads as -1 and is accepted; otherwise the revision must not be older than the one
            // already seen. With 5 already observed, 4 is rejected and 5 is accepted.
            if (!MainWindow.ReadThreadReplyAccess(candidate).HasValue) { return false; }
            int revision = Cydario.Core.Json.Int(candidate["revision"], -1);
            return revision < 0 || revision >= scope.ObservedThreadRevision;
        }

        internal void ApplyState()
        {
            var access = new ThreadManagementScope();
            access.thread = this;
            if (!IsReadable()) { return; }
            // The observed revision only ever goes up, which keeps AcceptsState turning away older
            // states.
            scope.ObservedThreadRevision = Math.Max(scope.ObservedThreadRevision, Cydario.Core.Json.Int(state["revision"], -1));
            scope.ThreadAccessFingerprint = MainWindow.ThreadAccessFingerprint(state);
            owner.ApplyThreadReplyAccess(state, messageId);
            access.locked = Cydario.Core.Json.Bool(state["locked"], false);
            access.archived = Cydario.Core.Json.Bool(state["archived"], false);
            // Locked takes precedence over archived. When neither applies, the empty text hides
            // the notice.
            ShowAccessNotice(access.locked ? Cydario.Core.Localization.T("讨论已锁定") : access.archived ? Cydario.Core.Localization.T("讨论已归档，未锁定的讨论可回复恢复。") : "");
            // The menu callback keeps this state's locked and archived flags until a later
            // ApplyState replaces it.
            scope.PopulateManagement = access.PopulateMenu;
        }

        internal async Task ToggleFollowAsync()
        {
            if (!IsReadable() || updating) { return; }
            // This sends the opposite of the current following flag. A missing flag reads as
            // false, so the first call follows the thread.
            await connection.MutateAsync("threads.follow", new { messageId, following = !Cydario.Core.Json.Bool(state["following"], false) });
            // The state is reloaded only if the thread is still readable after the request
            // finishes.
            if (IsReadable())
            {
                await ReloadStateAsync();
            }
        }

        internal bool IsThreadChannel(JsonNode channel)
        {
            // A channel node with no id reads as 0.
            return Cydario.Core.Json.Int(channel["id"], 0) == channelId;
        }
    }

    private sealed class EmojiManagementScope
    {
        /// <summary>
        /// This is a snapshot of the owner's _emojiManagementGeneration. IsCurrent fails as soon as
        /// the owner's counter moves on, which marks this scope as stale.
        /// </summary>
        public int generation;
        public MainWindow owner;
        public Func<bool> pageCurrent;
        public Panel panel;
        public ManagementApi api;
        public TextBlock empty;
        public StackPanel list;

        internal bool IsCurrent()
        {
            // Both the generation and the page delegate must still match. Callers check this after
            // each await, so a request that outlives its page never touches the new page.
            return generation == owner._emojiManagementGeneration && pageCurrent();
        }

        internal Task RenderAsync()
        {
            return owner.RenderEmojiManagementAsync(panel, api);
        }

        internal async Task AddEmojisAsync()
        {
            if (!IsCurrent() || !owner.ManagementAllowed(panel, "MANAGE_EMOJIS")) { return; }
            var dialog = new OpenFileDialog { Title = Cydario.Core.Localization.T("添加表情"), Filter = Cydario.Core.Localization.T("图片|*.png;*.gif;*.webp;*.jpg"), Multiselect = true };
            // IsCurrent is checked again after the modal dialog, because the page may have changed
            // while the dialog was open.
            if (dialog.ShowDialog(Window.GetWindow(panel) ?? owner) != true || !IsCurrent()) { return; }
            // Picking more than 20 files throws before any upload starts. For example, 21 images
            // upload none rather than the first 20.
            if (dialog.FileNames.Length > 20) throw new ArgumentException(Cydario.Core.Localization.T("一次最多上传 20 张表情图片。"));

            var emojis = new JsonArray();
            foreach (string path in dialog.FileNames)
            {
                // Currency and permission are rechecked before each file. A change partway through
                // the batch returns early, and emojis.add is never sent.
                if (!IsCurrent() || !owner.CanPlatform("MANAGE_EMOJIS")) { return; }
                string name = System.IO.Path.GetFileNameWithoutExtension(path);
                // The extension is stripped first, then the name is cut to 32 characters. A
                // 40-character file name keeps its first 32.
                if (name.Length > 32) name = name.Substring(0, 32);
                // Uploads run one at a time, so the array keeps the order the dialog returned.
                string fileId = await owner.UploadAsync(path, null, null);
                if (!IsCurrent()) { return; }
                emojis.Add(new JsonObject { ["fileId"] = fileId, ["name"] = name });
            }

            if (!owner.ManagementAllowed(panel, "MANAGE_EMOJIS")) { return; }
            await api.Mutate("emojis.add", emojis);
            if (!IsCurrent()) { return; }
            owner.DetectCommunitySettingsDraft();
            // If the settings form now holds unsaved edits, the list is not re-rendered, because
            // that would replace the rows holding those edits. The user is told instead.
            if (owner._settingsDirty)
            {
                owner.Notice(Cydario.Core.Localization.T("表情已上传，未保存的名称仍保留。保存后可刷新列表。"), NoticeKind.Success);
                return;
            }
            await owner.RenderEmojiManagementAsync(panel, api);
        }

        internal async Task ReloadAsync()
        {
            // Re-rendering replaces every row, so it also requires MayLeaveSettings to return
            // true.
            if (!IsCurrent() || !owner.MayLeaveSettings()) { return; }
            await owner.RenderEmojiManagementAsync(panel, api);
        }

        internal void UpdateEmptyState()
        {
            empty.Visibility = list.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
    private sealed class EmojiManagementRow
    {
        public JsonObject emoji;
        /// <summary>
        /// This is set only while SaveNameAsync runs. It blocks both a second save and a delete on
        /// the same row until the request finishes.
        /// </summary>
        public bool writing;
        public TextBox name;
        public Border border;
        public EmojiManagementScope scope;

        internal async Task SaveNameAsync()
        {
            if (!scope.IsCurrent() || !scope.owner.ManagementAllowed(scope.panel, "MANAGE_EMOJIS") || writing) { return; }
            // A missing id becomes 0, and surrounding whitespace is trimmed from the name before
            // it is sent.
            var request = new JsonObject { ["emojiId"] = Cydario.Core.Json.Int(emoji["id"], 0), ["name"] = name.Text.Trim() };
            // The submission is captured before the request starts, but accept is called only
            // after a save that succeeds while the scope is still current.
            Action accept = scope.owner.CaptureCommunitySettingsSubmission(new Control[] { name });
            writing = true;
            try
            {
                await scope.api.Mutate("emojis.update", request);
                if (!scope.IsCurrent()) { return; }
                accept();
                scope.owner.Notice(Cydario.Core.Localization.T("表情名称已保存。"), NoticeKind.Success);
            }
            finally { writing = false; }
        }

        internal Task DeleteAsync()
        {
            if (!scope.IsCurrent() || !scope.owner.ManagementAllowed(scope.panel, "MANAGE_EMOJIS") || writing) { return Task.CompletedTask; }
            // This only opens the confirmation and returns at once; DeleteConfirmedAsync does the
            // actual delete as the confirm callback.
            scope.owner.ConfirmAction(Cydario.Core.Localization.T("删除表情"), name.Text, DeleteConfirmedAsync, false, false, false);
            return Task.CompletedTask;
        }

        internal async Task DeleteConfirmedAsync()
        {
            // The confirmation can arrive much later, so currency and platform permission are
            // checked again here.
            if (!scope.IsCurrent() || !scope.owner.CanPlatform("MANAGE_EMOJIS")) { return; }
            await scope.api.Mutate("emojis.delete", new JsonObject { ["emojiId"] = Cydario.Core.Json.Int(emoji["id"], 0) });
            if (!scope.IsCurrent()) { return; }
            // The row is removed locally instead of re-rendering the list, so other rows keep
            // their unsaved names. The empty text and draft detection are then refreshed.
            scope.list.Children.Remove(border);
            scope.UpdateEmptyState();
            scope.owner.DetectCommunitySettingsDraft();
        }
    }
}
