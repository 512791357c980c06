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
    private sealed partial class ModalCloseAction
    {
        internal async Task CloseModalAndContinueAsync()
        {
            // Does nothing unless scope.IsCurrent() returns true; the modal is closed before Safe is
            // awaited with work.
            if (!scope.IsCurrent()) return;
            scope.owner.CloseModal();
            await scope.owner.Safe(work, false, null);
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

}
