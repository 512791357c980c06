/*
 * Searches a public community directory one page at a time and tags each request with a query
 * revision, so a response for a query the user has since changed is dropped. If the query changes
 * during a request, one first-page rerun is queued and started when that request ends. The
 * directory detail loads one community's public data and then joins or opens it. After each await
 * it checks IsCurrent, so a changed session, modal host, account or settings generation stops the
 * work. Image targets send changeImage mutations with or without a fileId, and member actions pass
 * removals and bans to the moderation dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cydario.Core;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class CommunityDirectorySearch
    {
        /// <summary>
        /// next true continues from the stored cursor and false starts over. Only one request runs
        /// at a time: a next-page call that arrives while busy is dropped, and a qualifying
        /// first-page call is remembered in pendingSearch.
        /// </summary>
        public async Task SearchAsync(bool next)
        {
            if (!IsCurrent())
            {
                return;
            }
            if (busy)
            {
                // A call is queued only when it is a first-page search and the query has changed
                // since the running request began. For example, queryRevision 3 with
                // activeRevision 2 sets pendingSearch.
                if (!next && queryRevision != activeRevision)
                {
                    pendingSearch = true;
                }
                return;
            }
            // A null cursor means there is no known next page, so a next-page call does nothing.
            if (next && !cursor.HasValue)
            {
                return;
            }
            // When an api was supplied, the connection state is not checked.
            if (!supplied && (context.Connection?.Connected != true))
            {
                ClearResults();
                status.Text = T("连接恢复后，请重新搜索服务器。");
                return;
            }
            // A first-page search calls ClearResults() before it requests. A next-page search keeps what is
            // already shown, so new items merge into entries.
            if (!next)
            {
                ClearResults();
            }
            busy = true;
            UpdateButtons();
            // The revision is captured here. If the user types during the await, OnQueryChanged
            // increments queryRevision and this response is ignored.
            var revision = queryRevision;
            activeRevision = revision;
            // On a first-page search requestCursor is null, so the payload has no cursor key.
            int? requestCursor = next ? cursor : null;
            status.Text = T("正在搜索服务器…");
            try
            {
                var payload = new JsonObject { ["query"] = query.Text.Trim(), ["limit"] = 20 };
                if (requestCursor is { } value)
                {
                    payload["cursor"] = value;
                }
                var result = await api.Query("communities.discover", payload);
                // A stale response returns without touching status. The finally block still clears
                // busy and may start the queued search.
                if (!IsCurrent() || revision != queryRevision)
                {
                    return;
                }
                // One item that is not an object, or that has an id of zero or less, rejects the
                // whole page through the catch.
                if (result is not JsonObject
                    || result!["items"] is not JsonArray items
                    || items.Any(item => item is not JsonObject directory || Json.Int(directory["id"]) <= 0))
                {
                    throw new InvalidOperationException();
                }
                // A missing nextCursor means the last page. A returned cursor must be positive and
                // must differ from the one sent: sending 40 and getting 40 back would request the
                // same page again.
                var responseCursor = result!["nextCursor"] is null ? null : new int?(Json.Int(result["nextCursor"]));
                if (responseCursor is { } returned && returned <= 0 || requestCursor is not null && responseCursor == requestCursor)
                {
                    throw new InvalidOperationException();
                }
                foreach (var directory in items.OfType<JsonObject>())
                {
                    var id = Json.Int(directory["id"]);
                    // Entries are keyed by id, so a repeated id across pages overwrites the
                    // earlier one. A non-public item removes any earlier copy. DeepClone detaches
                    // the node from the response array, because a JsonNode can have only one
                    // parent.
                    if (IsPublicDirectoryEntry(directory))
                    {
                        entries[id] = (JsonObject)directory.DeepClone();
                    }
                    else
                    {
                        entries.Remove(id);
                    }
                }
                // The cursor advances only after the whole page passes validation. A failed page
                // keeps the previous cursor.
                cursor = responseCursor;
                status.Text = "";
                RenderResults();
            }
            catch (Exception)
            {
                // Failures of a stale request show nothing.
                if (IsCurrent() && revision == queryRevision)
                {
                    ClearResults();
                    status.Text = T("无法加载服务器目录，请重新搜索。");
                }
            }
            finally
            {
                // busy is cleared before the rerun so the rerun is not stopped by the busy guard
                // at the top of the method.
                busy = false;
                if (IsCurrent())
                {
                    UpdateButtons();
                    if (pendingSearch)
                    {
                        pendingSearch = false;
                        // The rerun reads the current query text and captures a fresh revision.
                        await SearchAsync(false);
                    }
                }
            }
        }

        public Task SearchFirstPageAsync() => SearchAsync(false);

        public Task SearchNextPageAsync() => SearchAsync(true);

        public async void OnDebounceTick(object sender, EventArgs e)
        {
            // Stopping the timer makes each quiet period trigger exactly one search.
            debounce.Stop();
            await SearchAsync(false);
        }

        public void OnUnloaded(object sender, RoutedEventArgs e)
        {
            debounce.Stop();
            // Clearing pendingSearch keeps an in-flight request from starting another search after
            // the control is unloaded.
            pendingSearch = false;
        }

        public void OnQueryChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsCurrent())
            {
                return;
            }
            // Incrementing the revision invalidates any response still in flight. Restarting the
            // timer resets the debounce window, so the search runs only after typing pauses.
            queryRevision++;
            ClearResults();
            debounce.Stop();
            debounce.Start();
        }

        public async void OnQueryKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key == Key.Enter)
            {
                // Enter bypasses the debounce and searches at once.
                args.Handled = true;
                debounce.Stop();
                await SearchAsync(false);
            }
        }
    }

    private sealed class CommunityDirectoryEntry
    {
        public int id;
        public CommunityDirectorySearch search;

        public bool IsJoined(CommunityItem c) => c.Id == id && c.IsMember;

        /// <summary>
        /// The api is passed on only when one was supplied; otherwise null is passed.
        /// </summary>
        public Task OpenDetailAsync() => search.owner.ShowCommunityDirectoryDetailAsync(id, search.query.Text, search.supplied ? search.api : null);
    }

    private sealed class CommunityDirectoryDetail
    {
        public SurfaceContext context;
        public MainWindow owner;
        public Border host;
        public long account;
        public string server;
        public int settings;
        public bool ownsRefresh;
        public int channel;
        public int navigation;
        public string searchText;
        public bool supplied;
        public ManagementApi api;
        public bool reading;
        public bool joining;
        public Button join;
        public Button back;
        public TextBlock status;
        public bool acknowledged;
        public int communityId;
        public StackPanel content;
        public Button retry;

        /// <summary>
        /// After JoinAsync sets ownsRefresh, the community, channel and navigation checks are
        /// skipped. This lets the join flow continue even if those values change while it
        /// refreshes.
        /// </summary>
        public bool IsCurrent() => context.SameSession(owner) && host == owner._modalHost && account == owner._cloudAccountGeneration
            && server == owner._settings.Server && settings == owner._settingsFormGeneration
            && (ownsRefresh || context.CommunityId == owner._communityId && channel == owner._channelId
                            && navigation == owner._socialNavigationGeneration);

        /// <summary>
        /// IsCurrent is passed as the predicate, so the refresh is tied to this detail staying
        /// valid.
        /// </summary>
        public Task RefreshAsync() => owner.RefreshStructureAsync(IsCurrent);

        public Task BackAsync()
        {
            owner.ShowCommunityDirectory(searchText, supplied ? api : null);
            return Task.CompletedTask;
        }

        public async Task LoadAsync()
        {
            // Loading and joining exclude each other, so a reload during a join is ignored.
            if (!IsCurrent() || reading || joining)
            {
                return;
            }
            reading = true;
            content.Children.Clear();
            status.Text = T("正在加载服务器…");
            retry.Visibility = Visibility.Collapsed;
            join.Visibility = Visibility.Collapsed;
            try
            {
                // Without a supplied api, a missing connection goes straight to the catch, which
                // shows the retry button.
                if (!supplied && context.Connection is null)
                {
                    throw new InvalidOperationException();
                }
                var result = await api.Query("communities.directoryDetail", new JsonObject { ["communityId"] = communityId });
                if (!IsCurrent())
                {
                    return;
                }
                // The response must echo the requested id and pass IsPublicDirectoryEntry;
                // otherwise it is treated as a load failure.
                if (result is not JsonObject || Json.Int(result!["id"]) != communityId || !IsPublicDirectoryEntry(result))
                {
                    throw new InvalidOperationException();
                }
                if (result!["banner"] is { } banner)
                {
                    content.Children.Add(new RemoteImage { File = banner, Height = 180, Stretch = System.Windows.Media.Stretch.UniformToFill });
                }
                if (result["icon"] is { } icon)
                {
                    content.Children.Add(new RemoteImage { File = icon, Width = 64, Height = 64, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Stretch = System.Windows.Media.Stretch.UniformToFill });
                }
                content.Children.Add(UiKit.Text(Json.Str(result["name"]), 20, "#F2F3F5"));
                content.Children.Add(UiKit.Text(Json.Str(result["description"]), 14, "#F2F3F5"));
                content.Children.Add(UiKit.Text(F("{0} 位成员", Json.Int(result["memberCount"])), 12, "#F2F3F5"));
                content.Children.Add(UiKit.Text(T("预览仅显示公开信息，不会自动加入服务器或显示聊天记录。"), 12, "#F2F3F5"));
                // The community counts as joined if the server says so or if the local list
                // already has it as a member. In that case the button opens the community instead
                // of joining.
                acknowledged = Json.Bool(result["isMember"]) || owner._vm.Communities.Any(c => c.Id == communityId && c.IsMember);
                join.Content = acknowledged ? T("打开服务器") : T("加入服务器");
                join.Visibility = Visibility.Visible;
                this.status.Text = "";
            }
            catch (Exception)
            {
                if (IsCurrent())
                {
                    this.status.Text = T("无法加载服务器详情，请重试。");
                    retry.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                reading = false;
            }
        }

        public bool IsJoined(CommunityItem c) => c.Id == communityId && c.IsMember;

        public async Task JoinAsync()
        {
            if (!IsCurrent() || reading || joining)
            {
                return;
            }
            joining = true;
            // Join and back stay disabled until the finally block, which prevents a double submit
            // or leaving in the middle of a join.
            join.IsEnabled = back.IsEnabled = false;
            status.Text = acknowledged ? T("正在打开服务器…") : T("正在加入服务器…");
            try
            {
                // The join mutation is sent only while acknowledged is false. After one success,
                // retries skip straight to refresh and open.
                if (!acknowledged)
                {
                    await api.Mutate("communities.joinPublic", new JsonObject { ["communityId"] = communityId });
                    if (!IsCurrent())
                    {
                        return;
                    }
                    acknowledged = true;
                }
                // Set before the refresh, so from here on IsCurrent ignores changes to the
                // selected community, channel and navigation.
                ownsRefresh = true;
                await api.Refresh();
                if (!IsCurrent())
                {
                    return;
                }
                var community = owner._vm.Communities.FirstOrDefault(c => c.Id == communityId && c.IsMember);
                // After the refresh, the community must appear as a membership. Otherwise the
                // modal stays open with a message.
                if (community is null)
                {
                    status.Text = T("无法确认当前服务器成员权限，请刷新后重试。");
                    return;
                }
                // _communityId is set before the list selection changes, and the modal closes
                // before the home view renders.
                owner._communityId = communityId;
                owner.CommunityList.SelectedItem = community;
                owner.CloseModal();
                owner.RenderHome();
            }
            catch (Exception)
            {
                if (IsCurrent())
                {
                    // When the join succeeded but opening failed, the message asks the user to
                    // retry opening rather than joining.
                    status.Text = acknowledged ? T("服务器已加入，暂时无法打开。请重试打开。") : T("未能加入服务器，请检查连接后重试。");
                }
            }
            finally
            {
                joining = false;
                if (IsCurrent())
                {
                    join.Content = acknowledged ? T("重试打开服务器") : T("加入服务器");
                    join.IsEnabled = back.IsEnabled = true;
                }
            }
        }
    }

    private sealed class CommunitySettingsScope
    {
        public MainWindow owner;
        public int communityId;
    }

    private sealed class CommunityImageTarget
    {
        public string target;
        public CommunitySettingsScope scope;
        public Func<string, Task> changeImage;
        public Func<Task> removeImage;

        /// <summary>
        /// Both methods send the same mutation. Change includes fileId; remove leaves it out.
        /// </summary>
        public Task ChangeAsync(string id) => scope.owner._server.MutateAsync("communities.changeImage", new { communityId = scope.communityId, target, fileId = id });

        public Task RemoveAsync() => scope.owner._server.MutateAsync("communities.changeImage", new { communityId = scope.communityId, target });
    }

    private sealed class CommunityImagePreview
    {
        public Border frame;
        public RemoteImage preview;
        public CommunityImageTarget image;

        /// <summary>
        /// The clip is rebuilt on every resize so the corners, with radius 12, follow the frame's
        /// current size.
        /// </summary>
        public void OnFrameSizeChanged(object sender, SizeChangedEventArgs e) => frame.Clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(frame.RenderSize), 12, 12);

        public async Task ChangeAsync()
        {
            // Target "icon" uses the Avatar crop, and any other target uses the banner crop. The
            // delegate is stored with ??= on first use and reused afterwards.
            var changed = await image.scope.owner.ChangeImageAsync(image.target == "icon" ? ImageCropSize.Avatar : ImageCropSize.CommunityBanner, image.changeImage ??= image.ChangeAsync);
            // A null result means nothing changed, so the preview and structure are left alone.
            if (changed is not null)
            {
                preview.Source = changed;
                await image.scope.owner.RefreshStructureAsync();
            }
        }

        public async Task RemoveAsync()
        {
            if (await image.scope.owner.RemoveImageAsync(image.removeImage ??= image.RemoveAsync))
            {
                // File and Source are both cleared so no stale image remains in the preview.
                preview.File = null;
                preview.Source = null;
                await image.scope.owner.RefreshStructureAsync();
            }
        }
    }

    private sealed class CommunityMemberActions
    {
        public MainWindow owner;
        public int userId;
        public Func<Task> removeMember;
        public Func<Task> banMember;

        public void TransferOwnership() => owner.ShowCommunityOwnershipTransfer(userId);

        /// <summary>
        /// The delegate is stored on the first call, so later calls reuse the same one.
        /// </summary>
        public async void RemoveMember() => await owner.Safe(T("移出服务器成员"), removeMember ??= RemoveMemberAsync);

        /// <summary>
        /// false selects removal; BanMemberAsync passes true for a ban.
        /// </summary>
        public Task RemoveMemberAsync() => owner.ShowCommunityModerationAsync(userId, false);

        public async void BanMember() => await owner.Safe(T("封禁服务器成员"), banMember ??= BanMemberAsync);

        public Task BanMemberAsync() => owner.ShowCommunityModerationAsync(userId, true);
    }

    private sealed partial class CommunityModeration
    {
        public MainWindow owner;
        public int account;
        public int communityId;
        public ServerConnection connection;
        public Border host;
        public int userId;
        public bool ban;
        public Func<Task<JsonNode?>> queryRoles;
        public Func<string, JsonObject, Task> mutate;
        public HashSet<int> targetRoles;
        public TextBox reason;

        /// <summary>
        /// The moderation dialog stays valid only while the own id, selected community, connection
        /// object and modal host match the stored values and CanModerateCommunity still holds.
        /// </summary>
        public bool IsCurrent() => owner._ownId == account && owner._communityId == communityId && owner._server == connection
            && owner._modalHost == host && owner.CanModerateCommunity;
    }
}
