/*
 * Helper objects for the main window that carry captured state into callbacks for community
 * inspection, the media lightbox, member voice links and per-participant volume. Each holds a
 * reference to the owning window and reads or writes its private fields. Most async paths recheck
 * a currency predicate after every await, so a result that arrives after the user has moved on is
 * dropped. The predicate checks things such as the session, modal, channel, server or account
 * generation. Inspection requests, pages and channel links all call InspectCommunityAsync again
 * with the same community and api but a different channel or cursor.
 */
using Cydario.Core;
using Cydario.Core.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed partial class xz
    {
        internal async Task CloseModalAndContinueAsync()
        {
            // Does nothing unless gdd.gdc() returns true; the modal is closed before Safe is
            // awaited with gdf.
            if (!gdd.gdc()) return;
            gdd.gcw.CloseModal();
            await gdd.gcw.Safe(gdf, false, null);
        }
    }

    private sealed class InspectionRequest
    {
        public MainWindow owner = null!;
        public ManagementApi api = null!;
        public int communityId;
        public int? channelId;
        public JsonNode? cursor;

        /// <summary>
        /// Retry and Reload both rerun InspectCommunityAsync with the stored community, channel,
        /// cursor and api, so either repeats the same page.
        /// </summary>
        internal Task Retry() => owner.InspectCommunityAsync(communityId, channelId, cursor, api);

        internal Task Reload() => owner.InspectCommunityAsync(communityId, channelId, cursor, api);

        internal bool MatchesCommunity(CommunityItem c) => c.Id == communityId;

        internal bool SelectsCommunity(CommunityItem c) => c.Id == communityId;

        /// <summary>
        /// Json.Int falls back to 0, so a null or non-numeric id is looked up as user 0.
        /// </summary>
        internal string UserNameOf(JsonNode? id) => owner.UserName(Json.Int(id, 0));
    }

    private sealed class InspectionView
    {
        public SurfaceContext scope = null!;
        public Func<bool> current = null!;
        public StackPanel panel = null!;
        public InspectionRequest inspection = null!;

        internal async Task ExitAsync()
        {
            var owner = inspection.owner;
            // A different session means this view is stale, so nothing is sent.
            if (!scope.SameSession(owner)) return;
            try
            {
                await inspection.api.Mutate("communities.exitInspection", null);
                if (scope.SameSession(owner))
                {
                    owner._inspectionActive = false;
                    owner._inspectionScope = null;
                    owner._activeInspectionApi = null;
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("inspection-exit", ex.Message);
                if (scope.SameSession(owner))
                {
                    owner._inspectionActive = true;
                    owner._inspectionScope = scope;
                    owner._activeInspectionApi = inspection.api;
                    owner.Notice(Localization.T("退出巡查未完成，请重新连接后再加入语音。"), NoticeKind.Info);
                }
            }
        }

        internal async Task BackToListAsync()
        {
            await inspection.owner.ExitInspectionAsync();
            // The list is redrawn only if this view is still current after the exit finishes.
            if (current()) inspection.owner.ShowInspectionList(inspection.api);
        }

        internal async Task JoinAsAdminAsync()
        {
            var owner = inspection.owner;
            // Requires the MANAGE_SETTINGS check against this panel before anything is sent.
            if (!current() || !owner.ManagementAllowed(panel, "MANAGE_SETTINGS")) return;
            await owner.ExitInspectionAsync();
            // Each await is followed by a current() check, so a stale view stops before touching
            // the UI. Any mutation already sent still stands.
            if (!current()) return;
            await inspection.api.Mutate("communities.joinAsAdmin", new JsonObject { ["communityId"] = inspection.communityId });
            if (!current()) return;
            await inspection.api.Refresh();
            if (!current()) return;
            owner.SettingsOverlay.Visibility = Visibility.Collapsed;
            // FirstOrDefault clears the selection if the refreshed list lacks this community.
            owner.CommunityList.SelectedItem = owner._vm.Communities.FirstOrDefault(c => c.Id == inspection.communityId);
        }
    }

    private sealed class InspectionPage
    {
        public JsonNode? next;
        public InspectionView view = null!;

        /// <summary>
        /// Passes the stored next cursor in place of the request's cursor, keeping the community,
        /// channel and api.
        /// </summary>
        internal Task LoadNext() =>
            view.inspection.owner.InspectCommunityAsync(view.inspection.communityId, view.inspection.channelId, next, view.inspection.api);
    }

    private sealed class InspectionChannelLink
    {
        public JsonNode channel = null!;
        public InspectionPage page = null!;

        /// <summary>
        /// Opens the linked channel from its first page with a null cursor. A channel without an id
        /// becomes 0.
        /// </summary>
        internal Task Open() =>
            page.view.inspection.owner.InspectCommunityAsync(page.view.inspection.communityId, Json.Int(channel["id"], 0), null,
                page.view.inspection.api);
    }

    private sealed class MediaLightboxHandle
    {
        public MainWindow owner = null!;
        public Action close = null!;
        public Action? closed;
        public IInputElement? focus;
        public StackPanel actions = null!;

        internal void Close()
        {
            // Only the handle whose close action is still registered may act, so an older handle
            // cannot tear down a newer lightbox.
            if (owner._closeMedia != close) return;
            // Focus restoration is decided before teardown, because it needs the lightbox surface
            // to be topmost and to hold keyboard focus.
            bool restoreFocus = owner._floatingSurfaces.TryGetValue(owner.MediaLightbox, out FixedSurface surface) &&
                owner.TopFixedSurface == surface && surface.IsKeyboardFocusWithin;
            owner._closeMedia = null;
            owner._mediaSourceChannel = 0;
            owner._lightboxAttachment = null;
            // The closed callback runs while the lightbox children are still attached.
            closed?.Invoke();
            owner.MediaLightbox.Children.Clear();
            owner.MediaLightbox.Visibility = Visibility.Collapsed;
            // Focus returns only to an element that is still a visible, enabled UIElement.
            if (restoreFocus && focus is UIElement element && element.IsVisible && element.IsEnabled)
                Keyboard.Focus(element);
        }

        internal Button AddAction(string kind, string label, Action action)
        {
            var button = new Button
            {
                Content = new VoiceIcon { Kind = kind, Width = 20d, Height = 20d },
                Padding = new Thickness(10d),
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                ToolTip = label,
            };
            // The button shows only an icon, so the label serves as both its tooltip and its
            // automation name.
            AutomationProperties.SetName(button, label);
            button.Click += (_, _) => action();
            actions.Children.Add(button);
            return button;
        }
    }

    private sealed class VoiceChannelFilter
    {
        public int id;
        public JsonNode raw = null!;

        internal bool IsVoiceChannel(JsonNode? c) =>
            c != null && Json.Int(c["id"], 0) == id && Json.Str(c["type"], "") == "VOICE" && !Json.Bool(c["isDm"], false);

        internal bool IsJoinedCommunity(JsonNode? c)
        {
            int? channelCommunity = c == null ? null : Json.Int(c["id"], 0);
            // When c is null, channelCommunity is null and the comparison is false, so && stops
            // before c! is dereferenced.
            return channelCommunity == Json.Int(raw["communityId"], 0) && Json.Bool(c!["isMember"], false);
        }
    }

    private sealed class MemberVoiceJoin
    {
        public Func<bool>? externalCurrent;
        public SurfaceContext scope = null!;
        public MainWindow owner = null!;
        public int channelAtOpen;
        public string origin = "";
        public StackPanel panel = null!;
        public Uri uri = null!;
        public MemberVoiceApi api = null!;
        public int id;

        internal bool IsCurrent() =>
            (externalCurrent?.Invoke() ?? true) && scope.ModalCurrent(owner) && owner._channelId == channelAtOpen &&
            owner._settings.Server == origin;

        internal void ShowUnavailable()
        {
            panel.Children.Clear();
            UiKit.Label(panel, Localization.T("频道不可用，或你不是有访问权限的成员。"));
            UiKit.Button(panel, Localization.T("重试"), Retry, false);
        }

        internal Task Retry() => IsCurrent() ? owner.OpenMemberVoiceUrlAsync(uri, api, externalCurrent) : Task.CompletedTask;

        internal Task Reload() => IsCurrent() ? owner.OpenMemberVoiceUrlAsync(uri, api, externalCurrent) : Task.CompletedTask;

        internal async Task JoinAsync()
        {
            if (!IsCurrent()) return;
            // The channel must exist in the cached bootstrap before a sync is attempted.
            if (owner.MemberVoiceChannel(owner._bootstrap, id, true) == null)
            {
                ShowUnavailable();
                return;
            }
            // The access revision is recorded before the sync. If it changed during the sync, the
            // synced data is not trusted and the channel is reported unavailable.
            long revision = owner._messageChannelAccessRevision;
            JsonNode? synced = await api.Sync();
            if (!IsCurrent()) return;
            if (revision != owner._messageChannelAccessRevision)
            {
                ShowUnavailable();
                return;
            }
            ChannelItem? channel = owner.MemberVoiceChannel(synced, id, true);
            if (channel == null || synced == null)
            {
                ShowUnavailable();
                return;
            }
            owner.ApplyMemberLinkStructure(synced);
            if (!IsCurrent()) return;
            // StillJoinable is passed along so Join can recheck it. The modal closes only if the
            // voice session actually landed on this channel.
            await api.Join(channel, StillJoinable);
            if (StillJoinable() && owner._voice?.ChannelId == id)
                owner.CloseModal();
        }

        internal bool StillJoinable() =>
            IsCurrent() && !owner.MessageChannelRevoked(id) && owner.MemberVoiceChannel(owner._bootstrap, id, true) != null;

        internal Task Reopen() => IsCurrent() ? owner.OpenMemberVoiceUrlAsync(uri, api, externalCurrent) : Task.CompletedTask;
    }

    private sealed class MemberVolumePanel
    {
        public SurfaceContext context = null!;
        public MainWindow owner = null!;
        public VoiceSession voice = null!;
        public long account;
        public string server = "";
        public StackPanel controls = null!;
        public ComboBox picker = null!;
        public int channel;
        public VolumeParticipant[] displayed = [];
        public bool refreshing;

        internal bool IsCurrent() =>
            context.ModalCurrent(owner) && owner._voice == voice && account == owner._cloudAccountGeneration &&
            server == owner._settings.Server;

        internal void ShowSelectedControls()
        {
            controls.Children.Clear();
            var participant = picker.SelectedItem as VolumeParticipant;
            if (participant is null)
            {
                controls.Children.Add(UiKit.Text(Localization.T("当前语音中没有其他成员。"), 13d, "#F2F3F5", false));
                return;
            }
            // Both sliders use this closure to stop applying changes once the selection moves, the
            // panel goes stale or the participant leaves the channel.
            bool StillSelected() =>
                IsCurrent() && ReferenceEquals(picker.SelectedItem, participant) && owner.IsVolumeParticipant(channel, participant.Id);
            owner.AddParticipantVolumeSlider(controls, participant.Id, "audio", Localization.T("此成员的语音音量"), server, StillSelected);
            owner.AddParticipantVolumeSlider(controls, participant.Id, "screen_audio", Localization.T("此成员的应用声音"), server, StillSelected);
        }

        internal void Refresh()
        {
            if (!IsCurrent())
            {
                // A stale panel unregisters itself and closes the modal only if that modal is
                // still the one hosted.
                owner._refreshMemberVolumes = null;
                if (context.Modal == owner._modalHost) owner.CloseModal();
                return;
            }
            JsonObject? users = owner._voiceUsers.GetValueOrDefault(channel);
            IEnumerable<string> keys = users?.Select(entry => entry.Key) ?? Array.Empty<string>();
            // Keys are parsed as ints, with non-numeric keys becoming 0. The watched user is
            // added, and ids that are not positive or equal the own id are dropped. The list is
            // deduplicated and sorted by name and then id. Example: keys "7", "3" and "x", watched
            // user 3 and own id 7 give 7, 3, 0, 3, then 3, 3, then just 3.
            VolumeParticipant[] participants = keys
                .Select(key => int.TryParse(key, out var parsed) ? parsed : 0)
                .Append(owner._watchUser)
                .Where(id => id > 0 && id != owner._ownId)
                .Distinct()
                .Select(ToParticipant)
                .OrderBy(participant => participant.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(participant => participant.Id)
                .ToArray();
            // Skips the rebuild when the sequence is equal under VolumeParticipant equality and
            // the picker is still bound to the displayed array.
            if (participants.AsSpan().SequenceEqual(displayed) && ReferenceEquals(picker.ItemsSource, displayed)) return;
            // The previous selection is kept by id. With no selection, the watched user is
            // preferred, then the first participant.
            int selectedId = (picker.SelectedItem as VolumeParticipant)?.Id ?? owner._watchUser;
            displayed = participants;
            // The flag stops OnPickerSelectionChanged from rebuilding the controls while the
            // source and selection change, so they are rebuilt once at the end.
            refreshing = true;
            picker.ItemsSource = participants;
            picker.SelectedItem = participants.FirstOrDefault(participant => participant.Id == selectedId) ?? participants.FirstOrDefault();
            picker.IsEnabled = participants.Length != 0;
            refreshing = false;
            ShowSelectedControls();
        }

        internal VolumeParticipant ToParticipant(int id) => new VolumeParticipant(id, owner.UserName(id));

        internal void OnPickerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!refreshing && IsCurrent()) ShowSelectedControls();
        }

        internal void Detach()
        {
            // Clears the window's refresh hook so it no longer calls back into this panel.
            owner._refreshMemberVolumes = null;
        }
    }
}
