/*
 * Gives MainWindow small scope objects that asynchronous work and event handlers keep, so each can
 * tell whether the window state it captured is still in force. Each scope records counters and
 * identifiers when its work starts, such as the account generation, server, channel, load, modal
 * and drawer versions. Later it compares them with the live window fields, and any mismatch makes
 * the work stand down. The confirmation scope runs a modal's action while its buttons are locked
 * and restores them afterwards. The quick switcher scope owns a floating surface and a
 * TaskCompletionSource; a timer tick or the surface closing calls Cancel once the switcher stops
 * being current, and the view resolves the completion with the chosen entry.
 */
using Cydario.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Snapshot of the message search drawer-open, access and query versions taken when a result is
    /// produced; the result is usable only while all three still match the window and the search
    /// scope.
    /// </summary>
    private sealed class MessageSearchResultScope
    {
        public long navigationDrawer;
        public long navigationAccess;
        public int navigationQuery;
        public bool ownedClose;
        public Func<bool> resultCurrent;
        public int channelId;
        public MessageSearchScope search;

        internal bool IsCurrent()
        {
            if ((ownedClose ? search.SessionCurrent() : search.IsCurrent())
                && navigationDrawer == search.Window._messageSearchDrawerOpenVersion
                && navigationAccess == search.Window._messageSearchAccessVersion
                && navigationQuery == search.queryVersion)
            {
                // Before this scope closes the drawer itself, currency is left to resultCurrent;
                // once CloseOwnedDrawer has set ownedClose, the result stays current only while
                // the drawer panel remains collapsed, so reopening the drawer retires it.
                if (!ownedClose)
                {
                    return resultCurrent();
                }
                return search.Window.DrawerPanel.Visibility == Visibility.Collapsed;
            }
            return false;
        }

        internal void CloseOwnedDrawer()
        {
            // A stale result must not close a drawer that a newer search owns.
            if (!IsCurrent())
            {
                return;
            }
            // Set before CloseDrawer so that any IsCurrent check made during or after the close
            // takes the collapsed-panel branch instead of resultCurrent.
            ownedClose = true;
            search.Window.CloseDrawer();
        }

        /// <summary>
        /// Uses resultCurrent directly rather than IsCurrent, then requires that the channel is not
        /// revoked and that its source allows spoiler reveal.
        /// </summary>
        internal bool MayRevealSpoilers() =>
            resultCurrent()
            && !search.Window.MessageChannelRevoked(channelId)
            && search.Window.MayRevealSpoilerSource(channelId);

        /// <summary>
        /// Automatic reveal adds the per-channel automatic setting on top of the manual reveal
        /// conditions.
        /// </summary>
        internal bool ShouldAutoRevealSpoilers() =>
            MayRevealSpoilers() && search.Window.AutomaticallyRevealSpoilers(channelId);
    }

    /// <summary>
    /// Predicate object for finding a node by its "id" field; a null node never matches, and 0 is
    /// the fallback passed to Json.Int when the id is absent.
    /// </summary>
    private sealed class JsonIdMatch
    {
        public int id;

        internal bool Matches(JsonNode node) =>
            node != null && Json.Int(node["id"], 0) == id;
    }

    private sealed class ChannelCommunityMatch
    {
        public int channelId;
        public JsonNode source;

        internal bool IsChannel(JsonNode channel) =>
            Json.Int(channel["id"], 0) == channelId;

        /// <summary>
        /// For a null community, id stays null, and a lifted comparison of null with an int is
        /// false, so the method returns false; otherwise the id must equal the source's communityId
        /// and isMember must be true.
        /// </summary>
        internal bool IsMemberCommunity(JsonNode community)
        {
            int? id = community == null ? null : Json.Int(community["id"], 0);
            return id == Json.Int(source["communityId"], 0) && Json.Bool(community["isMember"], false);
        }
    }

    /// <summary>
    /// Same matching as ChannelCommunityMatch, except that the community id is fixed when the
    /// object is built rather than read from a source node.
    /// </summary>
    private sealed class ChannelMembershipMatch
    {
        public int channelId;
        public int communityId;

        internal bool IsChannel(JsonNode channel) =>
            Json.Int(channel["id"], 0) == channelId;

        internal bool IsChannelEntry(JsonNode entry) =>
            entry != null && Json.Int(entry["channelId"], 0) == channelId;

        internal bool IsMemberCommunity(JsonNode community) =>
            community != null
            && Json.Int(community["id"], 0) == communityId
            && Json.Bool(community["isMember"], false);
    }

    /// <summary>
    /// Captures window state when an automatic translation is scheduled.
    /// </summary>
    private sealed class AutoTranslationScope
    {
        public SurfaceContext scope;
        public MainWindow window;
        public long account;
        public string server;
        public int channel;
        public int load;
        public long modal;
        public int drawer;
        public string source;
        public MessageItem message;

        /// <summary>
        /// Every captured value must still match, including the message content, so an edit to the
        /// message after scheduling stops the translation.
        /// </summary>
        internal bool IsCurrent() =>
            scope.SameSession(window)
            && account == window._cloudAccountGeneration
            && server == window._settings.Server
            && channel == window._channelId
            && load == window._loadGeneration
            && modal == window._modalOpenVersion
            && drawer == window._drawerGeneration
            && source == Json.Str(message.Data["content"], "")
            && window.TranslationEntryCurrent(message);

        /// <summary>
        /// Passes IsCurrent as a delegate, so ChooseTranslationAsync receives a check it can run
        /// again later instead of a one-time result.
        /// </summary>
        internal async void TranslateToChinese()
        {
            await window.ChooseTranslationAsync(message, "zh-Hans", IsCurrent);
        }

        internal async void TranslateToEnglish()
        {
            await window.ChooseTranslationAsync(message, "en", IsCurrent);
        }
    }

    private sealed class TranslationRequestScope
    {
        public MainWindow window;
        public MessageItem message;
        public object owner;
        public SurfaceContext scope;
        public long account;
        public string origin;
        public int channel;
        public int load;
        public string source;

        /// <summary>
        /// A request counts as this scope's only while the message's entry exists and still carries
        /// the same owner object; storing a newer request for the message with another owner makes
        /// this one stale.
        /// </summary>
        internal bool OwnsRequest() =>
            window._translationRequests.TryGetValue(message, out TranslationRequest request) && request.Owner == owner;

        /// <summary>
        /// Beyond the session checks, the translation must still be visible and the server features
        /// must still allow translating the captured source text.
        /// </summary>
        internal bool IsCurrent() =>
            OwnsRequest()
            && scope.SameSession(window)
            && account == window._cloudAccountGeneration
            && origin == window._settings.Server
            && channel == window._channelId
            && load == window._loadGeneration
            && window.TranslationEntryCurrent(message)
            && Json.Str(message.Data["content"], "") == source
            && message.TranslationVisible
            && ServerFeatures.CanTranslate(window._serverFeatures, source);
    }

    private sealed class ModalCardScope
    {
        public Border card;
        public Border host;
        public MainWindow window;
        public StackPanel body;

        /// <summary>
        /// NaN returns the card to automatic sizing, so it measures again against the host whenever
        /// the host resizes or the card loads.
        /// </summary>
        internal void ResetCardWidth()
        {
            card.Width = double.NaN;
        }

        internal void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResetCardWidth();
        }

        internal void OnHostMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks on the backdrop itself dismiss; a click inside the card has a different
            // OriginalSource even though it bubbles to the host.
            if (e.OriginalSource == host)
            {
                window.RequestModalDismiss();
            }
        }

        internal void OnCardLoaded(object sender, RoutedEventArgs e)
        {
            ResetCardWidth();
            // Initial focus is moved only if this host is still the window's modal, the modal
            // window is the topmost fixed surface and the card is enabled; the reveal animation
            // runs either way.
            if (window._modalHost == host && window.TopFixedSurface == window._modalWindow && card.IsEnabled)
            {
                // An explicitly requested focus target wins; otherwise the first enabled, visible
                // TextBox or ComboBox inside the body is chosen, and the card itself is the
                // fallback.
                Control focus = window._modalInitialFocus
                    ?? SettingsDescendants(body)
                        .OfType<Control>()
                        .FirstOrDefault(c => (c is TextBox || c is ComboBox) && c.IsEnabled && c.IsVisible);
                if (focus != null)
                {
                    focus.Focus();
                }
                else
                {
                    card.Focus();
                }
            }
            UiMotion.Reveal(card);
        }
    }

    private sealed class ConfirmationScope
    {
        public MainWindow window;
        public bool fixedFooter;
        public bool submitting;
        public Button confirm;
        public Button cancel;
        public SurfaceContext context;
        public Func<Task> action;
        public StackPanel panel;
        public string title;

        internal Task CancelAsync()
        {
            window.CloseModal();
            return Task.CompletedTask;
        }

        internal async Task ConfirmAsync()
        {
            // The submitting flag blocks a second run; only with a fixed footer does the confirm
            // button get disabled.
            if (submitting)
            {
                return;
            }
            submitting = true;
            if (fixedFooter)
            {
                confirm.IsEnabled = false;
            }
            window._modalBusy = true;
            cancel.IsEnabled = false;
            // The previous confirmation surface is saved and restored in finally, so a
            // confirmation that runs inside another one hands back the outer surface.
            SurfaceContext previous = window._confirmationSurface.Value;
            window._confirmationSurface.Value = context;
            try
            {
                try
                {
                    // If the modal is no longer current, nothing runs, and the finally block still
                    // re-enables the buttons.
                    if (!context.ModalCurrent(window))
                    {
                        return;
                    }
                    await action();
                    // The modal is closed only when the session is unchanged and the host is still
                    // this confirmation's modal, so a dialog opened during the action stays open.
                    if (context.SameSession(window) && window._modalHost == context.Modal)
                    {
                        window._modalBusy = false;
                        window.CloseModal();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are shown in the panel only while this modal is still displayed; a
                    // retired confirmation only logs the message.
                    if (window._modalHost == context.Modal)
                    {
                        UiKit.ShowError(panel, ex, title);
                    }
                    else
                    {
                        AppLog.Write("retired-confirmation", ex.Message);
                    }
                }
            }
            finally
            {
                submitting = false;
                window._confirmationSurface.Value = previous;
                // The busy flag is cleared only for this scope's own modal, so a newer modal's
                // busy state is left alone; the buttons are re-enabled in every case.
                if (window._modalHost == context.Modal)
                {
                    window._modalBusy = false;
                }
                cancel.IsEnabled = true;
                if (fixedFooter)
                {
                    confirm.IsEnabled = true;
                }
            }
        }

        internal async void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            await ConfirmAsync();
        }
    }

    private sealed class NativeLinkScope
    {
        public long generation;
        public MainWindow window;
        public string server;

        /// <summary>
        /// A link is current only while both the link generation and the server match the values
        /// captured with it.
        /// </summary>
        internal bool IsCurrent() =>
            generation == window._nativeLinkGeneration && server == window._settings.Server;
    }

    /// <summary>
    /// Quick switcher state, checked in nested layers: SessionCurrent inside SurfaceCurrent inside
    /// OriginCurrent inside IsOpen.
    /// </summary>
    private sealed class QuickSwitcherScope
    {
        public SurfaceContext context;
        public MainWindow window;
        public long account;
        public string server;
        public long modal;
        public long drawer;
        public int settings;
        public int originChannel;
        public int originCommunity;
        public bool canceled;
        public object owner;
        public FixedSurface floating;
        public NavigationEntry accepted;
        public bool closing;
        public IInputElement previousFocus;
        public TaskCompletionSource<NavigationEntry> completion;
        public DispatcherTimer watcher;
        public bool navigating;
        public bool loaded;
        public bool unreadOnly;
        public Func<string, Task<JsonNode>> query;
        public ServerConnection connection;

        internal bool SessionCurrent() =>
            context.SameSession(window)
            && account == window._cloudAccountGeneration
            && server == window._settings.Server
            && window.Workspace.Visibility == Visibility.Visible
            && !window._inspectionActive;

        internal bool SurfaceCurrent() =>
            SessionCurrent()
            && modal == window._modalOpenVersion
            && drawer == window._messageSearchDrawerOpenVersion
            && settings == window._settingsFormGeneration;

        internal bool OriginCurrent() =>
            SurfaceCurrent() && originChannel == window._channelId && originCommunity == window._communityId;

        internal bool IsOpen() =>
            !canceled
            && window._quickSwitchOwner == owner
            && OriginCurrent()
            && floating != null
            && floating.IsVisible
            && window.TopFixedSurface == floating;

        /// <summary>
        /// Used after a selection, when the channel is expected to change. Example: origin
        /// community 3, channel 10; accepted channel 20 in community 5; window now on community 5,
        /// channel 20. The community check passes because 5 equals 5, the origin channel 10 no
        /// longer matches, and the accepted id 20 equals the current channel, so the result is
        /// true. A window on channel 21 would give false.
        /// </summary>
        internal bool NavigationCurrent()
        {
            if (canceled || window._quickSwitchOwner != owner || !SurfaceCurrent() || accepted == null)
            {
                return false;
            }
            // For a server entry, Id is the community id itself; for channel entries, CommunityId
            // is used.
            int community = accepted.Kind == "server" ? accepted.Id : accepted.CommunityId;
            if (originCommunity != window._communityId && community != window._communityId)
            {
                return false;
            }
            if (originChannel == window._channelId)
            {
                return true;
            }
            if (accepted.Kind == "server" && community == window._communityId)
            {
                return true;
            }
            return accepted.Kind != "server" && accepted.Id == window._channelId;
        }

        internal void ReleaseOwnership()
        {
            // Only the current owner clears the shared switcher fields, so an older switcher
            // cannot wipe a newer one's state.
            if (window._quickSwitchOwner != owner)
            {
                return;
            }
            window._navigationOpen = false;
            window._quickSwitchOwner = null;
            window._quickSwitchCurrent = null;
            window._cancelQuickSwitcher = null;
            if (window._quickSwitchWindow == floating)
            {
                window._quickSwitchWindow = null;
            }
        }

        internal void CloseWindow(bool restore)
        {
            if (window._quickSwitchWindow == floating)
            {
                window._quickSwitchWindow = null;
            }
            if (floating != null)
            {
                // Marks the close as self-initiated so OnWindowClosed does not call Cancel again;
                // the content is detached before closing.
                closing = true;
                try
                {
                    floating.Content = null;
                    floating.Close();
                }
                finally
                {
                    closing = false;
                }
            }
            if (!restore)
            {
                return;
            }
            // Focus goes back to the element that had it before the switcher opened if it is still
            // visible and enabled; otherwise the composer gets focus when it can take it.
            if (previousFocus is UIElement previous && previous.IsVisible && previous.IsEnabled)
            {
                Keyboard.Focus(previous);
                return;
            }
            if (window.Composer.IsVisible && window.Composer.IsEnabled)
            {
                window.Composer.Focus();
            }
        }

        internal void Cancel()
        {
            if (canceled)
            {
                return;
            }
            // Decided before canceled is set and before ReleaseOwnership clears the owner, since
            // both checks need the ownership still in place.
            bool restore = window._quickSwitchOwner == owner && OriginCurrent();
            canceled = true;
            // A null result tells the awaiting code that no entry was chosen.
            completion.TrySetResult(null);
            watcher?.Stop();
            CloseWindow(restore);
            ReleaseOwnership();
        }

        /// <summary>
        /// Picks the check by phase: open-surface rules while browsing, navigation rules once a
        /// selection is being followed.
        /// </summary>
        internal bool IsCurrent() => navigating ? NavigationCurrent() : IsOpen();

        internal int UnreadCount(int id) => window.NavigationUnreadCount(id, 0);

        internal void OnWindowClosed(object sender, EventArgs e)
        {
            if (!closing)
            {
                Cancel();
            }
        }

        /// <summary>
        /// Run on a timer so that changes which fire no event, such as a channel switch or another
        /// modal opening, still close the switcher.
        /// </summary>
        internal void OnWatcherTick(object sender, EventArgs e)
        {
            if (!(navigating ? NavigationCurrent() : IsOpen()))
            {
                Cancel();
            }
        }
    }

}
