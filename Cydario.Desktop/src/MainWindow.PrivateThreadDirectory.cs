/*
 * Loads the private-discussion directory for a parent channel and builds a member picker from its
 * candidate ids, keeping at most 49 selections. After leaving or deleting, it closes the dialog,
 * revokes access and refreshes the channel list. It can also open a discussion in that list. The
 * directoryFresh flag and the authorization key guard each async step against stale results.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using Cydario.Core;

namespace Cydario.Desktop
{
public partial class MainWindow : Window
{
    private sealed partial class PrivateThreadsSession
    {
     private async Task LoadPrivateChannelParticipantsAsync()
        {
            // Cleared before the query so OpenInChannelListAsync refuses to run while a load is
            // still in flight.
            directoryFresh = false;
            string auth = AuthorizationSnapshot();
            JsonNode directory = await connection.QueryAsync("threads.listPrivate", new { parentChannelId = channelId });

            // If the dialog changed or the authorization key changed during the await, the result
            // is dropped and directoryFresh stays false.
            if (!DirectoryCurrent() || auth != AuthorizationSnapshot()) return;
            directoryAuthorization = auth;
            this.directory = directory;
            directoryFresh = true;
            RenderList();
            createPanel.Visibility = Json.Bool(this.directory?["canCreate"], false) ? Visibility.Visible : Visibility.Collapsed;
            var available = ((this.directory is { } source ? Json.Arr(source["candidateIds"]) : null) ?? new JsonArray()).Select(value => Json.Int(value)).ToHashSet();
            // Selections no longer among the candidates are dropped, and the notice appears only
            // when at least one was removed.
            int removed = selected.RemoveWhere(value => !available.Contains(value));
            if (removed > 0) selectionNotice.Text = Localization.T("已移除不再有频道访问权限的选择，其他输入已保留。");
            choices.Children.Clear();
            foreach (JsonNode c in (this.directory is { } candidates ? Json.Arr(candidates["candidateIds"]) : null) ?? new JsonArray())
            {
                int uid = Json.Int(c);
                // The user's own id is skipped, so it never counts toward the cap.
                if (uid == window._ownId) continue;
                var check = UiKit.Toggle(choices, window.UserName(uid), selected.Contains(uid));
                check.Checked += (_, _) =>
                {
                    // With 49 already selected, checking a 50th resets the box, which raises
                    // Unchecked and removes an id that was never added.
                    if (selected.Count >= 49 && !selected.Contains(uid)) check.IsChecked = false; else selected.Add(uid);
                    RefreshCapacity();
                };
                check.Unchecked += (_, _) => { selected.Remove(uid); RefreshCapacity(); };
            }
            RefreshCapacity();
            RefreshState();
            // Only an empty detail is filled from "current", so a discussion already shown is
            // kept.
            if (detail == null && this.directory?["current"] is JsonObject current)
            {
                detailAuthorization = auth;
                detailConflict = false;
                detail = current;
                RenderDetail(null);
            }
        }

        private async Task FinishRemovalAsync(int id, bool removeAccess, bool deleted)
        {
            if (!SessionCurrent()) return;
            // The dialog closes only while it is still the current one.
            if (context.ModalCurrent(window)) { window._modalBusy = false; window.CloseModal(); }
            if (removeAccess) window.RevokeMessageChannel(id);
            try { await window.RefreshStructureAsync(SessionCurrent); }
            catch { if (SessionCurrent()) window.Notice(Localization.T(deleted ? "讨论已删除，但列表刷新失败。请刷新服务器列表，无需再次删除。" : "已退出讨论，但列表刷新失败。请刷新服务器列表。"), NoticeKind.Error); }
        }

        private async Task OpenInChannelListAsync(int id)
        {
            if (!directoryFresh) return;
            bool refreshed = await window.RefreshStructureAsync(DirectoryCurrent);
            if (!DirectoryCurrent()) return;
            // A failed refresh marks the directory stale and keeps unsaved input.
            if (!refreshed)
            {
                directoryFresh = false;
                error.Text = Localization.T("讨论串已在其他地方更新，请刷新后继续。未保存的输入会保留。");
                return;
            }
            JsonNode? mainThread = window._allChannels.FirstOrDefault(c => Json.Int(c["id"]) == id && c["privateDiscussion"] is JsonObject);
            // A match needs the private-discussion marker and a reference name; otherwise
            // RemoveDiscussion drops it as unavailable.
            if (mainThread != null && window.MessageChannelReferenceName(id) != null) { window._modalBusy = false; window.CloseModal(); await window.SelectChannelAsync(ChannelItem.From(mainThread)); return; }
            RemoveDiscussion(id);
        }
    }
    }
}
