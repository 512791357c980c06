/*
 * Runs the window's scheduled-event screens: opening the event editor, joining an event's voice
 * channel, confirming a status change or deletion, and paging through interested members. Each
 * helper captures the connection, account, token, community and modal host when it is created. Its
 * IsCurrent check compares those values with the window's live fields before and after every
 * await, so a reply that arrives after any of them has changed is dropped. The interest list
 * appends cursor pages, skips duplicate user ids and uses a version counter so that only the
 * newest request writes to the UI.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class EventDetailItem
    {
        internal async Task EditAsync()
        {
            // IsCurrent is checked before the query and again after it, because the await can finish
            // after the state it guarded has changed.
            if (!Request.Detail.IsCurrent()) return;
            // The editor is given the whole "list" response for the community, fetched with limit
            // 1, and is shown only when that response is non-null.
            JsonNode events = await Request.Detail.Api.Query("list", new JsonObject { ["communityId"] = Request.Detail.Community, ["limit"] = 1 });
            if (Request.Detail.IsCurrent() && events != null)
                Request.Detail.Owner.ShowEventEditor(Item, events, Request.Detail.Api, Request.Detail.Community);
        }

        internal async Task JoinVoiceAsync()
        {
            if (!Request.IsCurrent()) return;
            JsonNode detail = await Request.Detail.Api.Query("get", new JsonObject { ["eventId"] = Request.Detail.Id });
            if (!Request.IsCurrent()) return;
            // The channel to join comes from the cached Item, and the fresh detail must agree with
            // it; for example, Item channelId 12 with detail channelId 15 throws.
            int targetId = Json.Int(Item["channelId"], 0);
            // Any mismatch in id, community, kind "voice", status "active", channel, or a missing
            // canJoin flag aborts with an exception instead of joining a stale or different event.
            if (detail == null || !Json.Bool(detail["canJoin"], false) || Json.Int(detail["id"], 0) != Request.Detail.Id
                || Json.Int(detail["communityId"], 0) != Request.Detail.Community || Json.Str(detail["kind"], "") != "voice"
                || Json.Str(detail["status"], "") != "active" || Json.Int(detail["channelId"], 0) != targetId)
                throw new InvalidOperationException(Localization.T("现在无法加入此活动语音。"));
            // A null result means the channel can no longer be resolved for this community, so the
            // join stops before it starts.
            ChannelItem channel = Request.Detail.Owner.InviteVoiceChannel(Request.Detail.Community, targetId);
            if (channel == null)
                throw new InvalidOperationException(Localization.T("语音频道已不可用。"));
            // The callback reports whether the request is still current and the channel still resolves, and
            // JoinVoiceAsync receives it with the window's current state.
            await Request.Detail.Owner.JoinVoiceAsync(channel, false, false, null,
                () => Request.IsCurrent() && Request.Detail.Owner.InviteVoiceChannel(Request.Detail.Community, targetId) != null, default);
            // The modal is closed only if the request is still current after the join; otherwise whatever
            // modal is now showing is left alone.
            if (Request.IsCurrent()) Request.Detail.Owner.CloseModal();
        }
    }

    private sealed class EventManageMenu
    {
        public ContextMenu Menu;
        public EventDetailItem Detail;

        internal Task ShowAsync()
        {
            if (Detail.Request.Detail.IsCurrent()) Menu.IsOpen = true;
            return Task.CompletedTask;
        }

        internal void Add(string label, string operation)
        {
            MenuItem entry = new() { Header = Localization.T(label) };
            entry.Click += (_, _) =>
            {
                // The menu closes on every click, even when the IsCurrent check below fails and no
                // confirmation opens.
                Menu.IsOpen = false;
                if (Detail.Request.Detail.IsCurrent())
                    Detail.Request.Detail.Owner.ShowEventConfirmation(Detail.Item, operation, Detail.Request.Detail.Api);
            };
            Menu.Items.Add(entry);
        }
    }

    private sealed class EventConfirmation
    {
        public MainWindow owner;
        public ServerConnection connection;
        public int account;
        public string token;
        public int community;
        public Border host;
        public int id;
        public EventApi api;
        public JsonNode item;
        public StackPanel panel;
        public string operation;

        /// <summary>
        /// The connection and modal host are compared by reference, so a rebuilt connection or a
        /// replaced modal makes this confirmation stale even if its other values match.
        /// </summary>
        internal bool IsCurrent() => owner.SupportsServerFeature("scheduledEvents") && ReferenceEquals(connection, owner._server)
            && account == owner._ownId && token == owner._token && community == owner._communityId && ReferenceEquals(host, owner._modalHost);

        /// <summary>
        /// Goes back using the community stored in the event item, not the captured community
        /// field.
        /// </summary>
        internal Task BackAsync() => IsCurrent() ? owner.ShowEventDetailAsync(id, api, false, Json.Int(item["communityId"], 0)) : Task.CompletedTask;

        internal async Task ApplyAsync()
        {
            if (!IsCurrent()) return;
            // Disabling the panel blocks a second submit while the request runs; the finally block
            // re-enables it even if Mutate throws, and the exception still reaches the caller.
            panel.IsEnabled = false;
            try
            {
                // The revision from the cached item is sent as expectedRevision, with 0 as the
                // fallback when it is missing.
                JsonObject request = new() { ["eventId"] = id, ["expectedRevision"] = Json.Int(item["revision"], 0) };
                // Every operation other than "delete" becomes a setStatus call that carries the
                // operation string as the new status.
                if (operation != "delete") request["status"] = operation;
                await api.Mutate(operation == "delete" ? "delete" : "setStatus", request);
                if (!IsCurrent()) return;
                owner.CloseModal();
                // After a delete the event list is reopened, because there is no detail view left
                // to return to; other operations reload the detail view.
                if (operation == "delete")
                    await owner.ShowScheduledEventsAsync(api, null, Json.Int(item["communityId"], 0));
                else
                    await owner.ShowEventDetailAsync(id, api, false, Json.Int(item["communityId"], 0));
            }
            finally { panel.IsEnabled = true; }
        }
    }

    private sealed class EventInterest
    {
        public MainWindow owner;
        public ServerConnection connection;
        public Border host;
        public string token;
        public int account;
        public int community;
        /// <summary>
        /// Set while a page is loading, so that repeated clicks on the more button do not start
        /// overlapping loads.
        /// </summary>
        public bool busy;
        /// <summary>
        /// Incremented on each load and by Reset; a reply whose request number no longer matches is
        /// ignored.
        /// </summary>
        public int version;
        public Button more;
        public TextBlock status;
        public EventApi api;
        public int id;
        /// <summary>
        /// Null means the first page on request, and after a reply it means there are no further
        /// pages.
        /// </summary>
        public int? cursor;
        /// <summary>
        /// Keeps user ids already shown, so ids repeated across pages are added only once.
        /// </summary>
        public HashSet<int> seen;
        public StackPanel rows;
        public JsonNode item;

        internal bool IsCurrent() => owner.SupportsServerFeature("scheduledEvents") && ReferenceEquals(connection, owner._server)
            && ReferenceEquals(host, owner._modalHost) && token == owner._token && account == owner._ownId && community == owner._communityId;

        internal async Task LoadAsync()
        {
            if (!IsCurrent() || busy) return;
            busy = true;
            int request = ++version;
            more.IsEnabled = false;
            status.Text = Localization.T("正在加载成员…");
            try
            {
                try
                {
                    JsonNode page = await api.Query("interested", new JsonObject { ["eventId"] = id, ["limit"] = MessageHistoryPageLimit, ["cursor"] = cursor });
                    // A stale or superseded reply returns here; the finally block then leaves busy
                    // alone, because the newer request owns it.
                    if (!IsCurrent() || request != version) return;
                    // A missing or non-array userIds is treated as an error and reaches the catch
                    // block below.
                    if (page?["userIds"] is not JsonArray users)
                        throw new InvalidOperationException(Localization.T("成员列表无效。"));
                    // Example: page one [3, 5] and page two [5, 8] add rows for 3, 5 and 8, and
                    // the status then counts 3 members.
                    foreach (JsonNode user in users)
                        if (seen.Add(Json.Int(user, 0)))
                            rows.Children.Add(UiKit.Text(owner.UserName(Json.Int(user, 0)), 14, "#F2F3F5", false));
                    // When nextCursor is absent the cursor becomes null and the more button is
                    // collapsed.
                    cursor = page["nextCursor"] != null ? Json.Int(page["nextCursor"], 0) : null;
                    more.Content = Localization.T("加载更多成员");
                    more.Visibility = cursor.HasValue ? Visibility.Visible : Visibility.Collapsed;
                    status.Text = seen.Count == 0 ? Localization.T("还没有人关注此活动。") : Localization.F("已显示 {0} 位成员", seen.Count);
                }
                catch (Exception error)
                {
                    if (IsCurrent() && request == version)
                    {
                        // On FORBIDDEN or NOT_FOUND the list and cursor are cleared, so a retry
                        // starts again from the first page; other errors keep the rows and cursor,
                        // so a retry resumes at the failed page.
                        if (error is RpcException { Code: "FORBIDDEN" or "NOT_FOUND" })
                        {
                            rows.Children.Clear();
                            seen.Clear();
                            cursor = null;
                        }
                        status.Text = EventError(error);
                        more.Content = Localization.T("重试");
                        more.Visibility = Visibility.Visible;
                    }
                }
            }
            finally
            {
                // Only the newest request clears busy and re-enables the button, so a finishing
                // older load cannot unlock a newer one.
                if (request == version)
                {
                    busy = false;
                    more.IsEnabled = true;
                }
            }
        }

        internal Task BackAsync() => IsCurrent() ? owner.ShowEventDetailAsync(id, api, false, Json.Int(item["communityId"], 0)) : Task.CompletedTask;

        internal void Reset()
        {
            if (!IsCurrent()) return;
            // Bumping the version orphans any load in flight; the more button stays disabled until
            // the next LoadAsync finishes.
            version++;
            busy = false;
            rows.Children.Clear();
            seen.Clear();
            cursor = null;
            more.IsEnabled = false;
        }

        internal Task ReloadAsync() => IsCurrent() ? LoadAsync() : Task.CompletedTask;
    }
}
