/*
 * Opens a scheduled event's detail view from a notification row, marks event notifications read,
 * and builds the detail panel with its action buttons. Every async step checks that the owning
 * dialog or detail is still current both before and after each await, so a reply that arrives
 * after the user switched server, account, workspace or modal is dropped.
 * ScheduledEventDetail.Version works as a load generation counter. Each load stamps the value it
 * started under into an EventDetailRequest, so a superseded reply can tell it is stale.
 * EventDetailItem and EventManageMenu carry the loaded JSON to the button handlers, which mutate
 * through the EventApi and then reload.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{


    /// <summary>
    /// Fields up to Host are snapshots taken when the panel opened. IsCurrent compares them against
    /// the owner's live state.
    /// </summary>
    sealed class ScheduledEventDetail
    {
        public MainWindow Owner;
        public ServerConnection Connection;
        public int Account;
        public string Token;
        public int WorkspaceCommunity;
        public Border Host;
        public int Version;
        public StackPanel Body;
        public TextBlock Status;
        public EventApi Api;
        public int Id;
        public int Community;
        public bool Notification;

        internal bool IsCurrent()
        {
            // The connection and modal host are compared by reference. A new ServerConnection
            // object or a replaced modal host invalidates the detail even when every id matches.
            return Owner.SupportsServerFeature("scheduledEvents") && ReferenceEquals(Connection, Owner._server) && Account == Owner._ownId && Token == Owner._token && WorkspaceCommunity == Owner._communityId && ReferenceEquals(Host, Owner._modalHost);
        }

        internal async Task LoadAsync()
        {
            EventDetailRequest request = new EventDetailRequest { Detail = this };
            if (!IsCurrent()) return;
            // Example: a load stamped 3 is still waiting when a toggle starts load 4. When the
            // first reply arrives, 3 != 4, so it returns without touching Body.
            request.Request = ++Version;
            Body.Children.Clear();
            Status.Text = Localization.T("正在加载活动…");
            try
            {
                EventDetailItem detail = new EventDetailItem { Request = request };
                detail.Item = await Api.Query("get", new JsonObject { ["eventId"] = Id });
                if (!IsCurrent() || detail.Request.Request != Version) return;
                // The reply must be the requested event in the expected community. Otherwise it
                // throws, and the catch below shows the error as status text.
                if (detail.Item == null || Cydario.Core.Json.Int(detail.Item["id"], 0) != Id || Cydario.Core.Json.Int(detail.Item["communityId"], 0) != Community)
                    throw new InvalidOperationException(Localization.T("活动不存在或无权查看。"));

                string channelName = null;
                // The cached channel list is consulted only for events in the current workspace
                // community.
                if (Community == Owner._communityId)
                {
                    JsonNode channel = Owner._allChannels.FirstOrDefault(detail.MatchesChannel);
                    channelName = channel == null ? null : Cydario.Core.Json.Str(channel["name"], "");
                }
                if (Cydario.Core.Json.Str(detail.Item["kind"], "") == "voice" && string.IsNullOrWhiteSpace(channelName))
                {
                    try
                    {
                        // Fallback lookup in the list reply's voiceChannels array. A failure is
                        // logged by exception type only and leaves the name null, which is later
                        // shown as unavailable.
                        JsonNode list = await Api.Query("list", new JsonObject { ["communityId"] = Community, ["limit"] = 1 });
                        JsonNode voice = list == null ? null : Cydario.Core.Json.Arr(list["voiceChannels"]).FirstOrDefault(detail.MatchesVoiceChannel);
                        channelName = voice == null ? null : Cydario.Core.Json.Str(voice["name"], "");
                    }
                    catch (Exception error) { Cydario.Core.AppLog.Write("event-channel-name", error.GetType().Name); }
                    // Repeated because the extra query is a second await, during which the context
                    // or Version may have changed.
                    if (!IsCurrent() || detail.Request.Request != Version) return;
                }

                Status.Text = EventState(Cydario.Core.Json.Str(detail.Item["status"], ""));
                if (detail.Item["cover"] != null) Body.Children.Add(EventCoverPreview(detail.Item["cover"], 150));
                UiKit.Heading(Body, Cydario.Core.Json.Str(detail.Item["title"], ""), EventWhen(detail.Item));
                Body.Children.Add(UiKit.Text(Cydario.Core.Json.Str(detail.Item["description"], ""), 14, "#F2F3F5", false));
                // Only "external" shows a location; every other kind is treated as a voice-channel
                // event.
                UiKit.Label(Body, Cydario.Core.Json.Str(detail.Item["kind"], "") == "external"
                    ? Localization.T("地点：") + Cydario.Core.Json.Str(detail.Item["location"], "")
                    : Localization.T("语音频道：") + (string.IsNullOrWhiteSpace(channelName) ? Localization.T("频道暂不可用") : channelName));
                // The end time appears only when present and is formatted in the event's time
                // zone, with UTC as the default.
                if (detail.Item["endsAt"] != null)
                    UiKit.Label(Body, Localization.T("结束：") + ScheduledEventTime.Format(Cydario.Core.Json.Long(detail.Item["endsAt"], 0L), Cydario.Core.Json.Str(detail.Item["timeZone"], "UTC")));
                UiKit.Label(Body, Localization.F("{0} 人感兴趣", Cydario.Core.Json.Int(detail.Item["interestedCount"], 0)));

                WrapPanel actions = new WrapPanel();
                Body.Children.Add(actions);
                string state = Cydario.Core.Json.Str(detail.Item["status"], "");
                // Interest can be toggled only for scheduled or active events. Its label and final
                // argument follow the current interested flag.
                if (state == "scheduled" || state == "active")
                {
                    bool interested = Cydario.Core.Json.Bool(detail.Item["interested"], false);
                    EventButton(actions, interested ? Localization.T("不再关注") : Localization.T("感兴趣"), detail.ToggleInterestAsync, !interested).Margin = new Thickness(0, 10, 8, 0);
                }
                EventButton(actions, Localization.T("复制活动链接"), CopyLinkAsync, false).Margin = new Thickness(0, 10, 8, 0);
                EventButton(actions, Localization.T("查看感兴趣的人"), detail.ShowRosterAsync, false);
                // The join and mark-read buttons go directly into Body, so they stack below the
                // shared action row.
                if (Cydario.Core.Json.Bool(detail.Item["canJoin"], false))
                    EventButton(Body, Localization.T("加入此语音频道"), detail.JoinVoiceAsync, true);
                if (Notification)
                    EventButton(Body, Localization.T("标记活动通知为已读"), MarkNotificationReadAsync, false);

                if (Cydario.Core.Json.Bool(detail.Item["canManage"], false))
                {
                    EventManageMenu manage = new EventManageMenu { Detail = detail };
                    WrapPanel manageActions = new WrapPanel();
                    Body.Children.Add(manageActions);
                    state = Cydario.Core.Json.Str(manage.Detail.Item["status"], "");
                    if (state == "scheduled" || state == "active")
                        EventButton(manageActions, Localization.T("编辑活动"), manage.Detail.EditAsync, false).Margin = new Thickness(0, 10, 8, 0);
                    manage.Menu = new ContextMenu();
                    Button more = EventButton(manageActions, Localization.T("更多管理操作"), manage.ShowAsync, false);
                    more.ContextMenu = manage.Menu;
                    manage.Menu.PlacementTarget = more;
                    // Scheduled events offer start and cancel; active events offer end.
                    if (Cydario.Core.Json.Str(manage.Detail.Item["status"], "") == "scheduled")
                    {
                        manage.Add("开始活动…", "active");
                        manage.Add("取消活动…", "canceled");
                    }
                    if (Cydario.Core.Json.Str(manage.Detail.Item["status"], "") == "active")
                        manage.Add("结束活动…", "completed");
                    // The separator is added only when a status action precedes it, and delete
                    // always comes last. For a completed event the menu holds just delete, with no
                    // separator.
                    if (manage.Menu.Items.Count > 0) manage.Menu.Items.Add(new Separator());
                    manage.Add("删除活动…", "delete");
                }
            }
            catch (Exception error)
            {
                // An error is shown only if this load is still the latest one; failures from
                // superseded loads are discarded.
                if (IsCurrent() && request.Request == Version)
                {
                    Body.Children.Clear();
                    Status.Text = Localization.T("活动暂时无法加载：") + EventError(error);
                }
            }
        }

        internal Task CopyLinkAsync()
        {
            if (IsCurrent()) Owner.CopyEventLink(Id);
            return Task.CompletedTask;
        }

        internal async Task MarkNotificationReadAsync()
        {
            if (!IsCurrent()) return;
            // The reply is not inspected. The status text and badge refresh follow only if the
            // detail is still current afterwards.
            await Api.Mutate("readNotification", new JsonObject { ["eventId"] = Id });
            if (!IsCurrent()) return;
            Status.Text = Localization.T("通知已标记为已读");
            await Owner.RefreshScheduledEventBadgeAsync(Api);
        }

        internal Task ShowAllAsync()
        {
            return IsCurrent() ? Owner.ShowScheduledEventsAsync(Api, null, Community) : Task.CompletedTask;
        }

        internal void ResetForPermissionCheck()
        {
            if (!IsCurrent()) return;
            // Bumping Version without loading makes any pending load discard its reply when it
            // returns. The panel stays empty while permissions are checked.
            Version++;
            Body.Children.Clear();
            Status.Text = Localization.T("正在核对活动权限…");
        }

        internal Task ReloadAsync()
        {
            return IsCurrent() ? LoadAsync() : Task.CompletedTask;
        }
    }

    /// <summary>
    /// Ties one load to the Version it started under.
    /// </summary>
    sealed class EventDetailRequest
    {
        public int Request;
        public ScheduledEventDetail Detail;

        internal bool IsCurrent()
        {
            // True only while the detail is current and no newer load or reset has bumped Version.
            return Detail.IsCurrent() && Request == Detail.Version;
        }
    }

    sealed partial class EventDetailItem
    {
        public JsonNode Item;
        public EventDetailRequest Request;

        internal bool MatchesChannel(JsonNode channel)
        {
            // Missing ids read as 0 on both sides, so an event without channelId matches a channel
            // without an id.
            return Cydario.Core.Json.Int(channel["id"], 0) == Cydario.Core.Json.Int(Item["channelId"], 0);
        }

        internal bool MatchesVoiceChannel(JsonNode channel)
        {
            // Same comparison, but it also tolerates null entries in the voiceChannels array.
            return channel != null && Cydario.Core.Json.Int(channel["id"], 0) == Cydario.Core.Json.Int(Item["channelId"], 0);
        }

        internal async Task ToggleInterestAsync()
        {
            if (!Request.Detail.IsCurrent()) return;
            // Sends the opposite of the loaded interested flag, then reloads so the panel shows
            // the server's state instead of flipping the button locally.
            await Request.Detail.Api.Mutate("setInterested", new JsonObject { ["eventId"] = Request.Detail.Id, ["interested"] = !Cydario.Core.Json.Bool(Item["interested"], false) });
            if (Request.Detail.IsCurrent()) await Request.Detail.LoadAsync();
        }

        internal Task ShowRosterAsync()
        {
            // Passes the loaded event JSON itself to the roster view.
            return Request.Detail.IsCurrent() ? Request.Detail.Owner.ShowEventRosterAsync(Item, Request.Detail.Api) : Task.CompletedTask;
        }
    }
}
