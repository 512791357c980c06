// Left out of the build (see the README): MainWindow members from MainWindow.Emoji.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using Cydario.Core;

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
}
