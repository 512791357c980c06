/*
 * Nested helper classes that hold the captured state and event handlers for MainWindow's
 * short-lived UI pieces. Most record the window's generation counters, modal host, account and
 * server when they are created. A Current check compares those records against the window's live
 * fields, so late timer ticks, async completions and clicks do nothing once their view has been
 * replaced. The share-stats modal reads the voice session's own send statistics when there is no
 * advanced publisher, and otherwise asks the publisher's renderer. The other classes handle
 * per-user volume, message deletion, attachment sources, bookmarks and inbox tabs.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// When media is null, the modal reads voice.ShareSendStatistics directly. Otherwise both
    /// statistics and preference changes go through media.Renderer.
    /// </summary>
    sealed class ShareStatsModal
    {
        public MainWindow window;
        public Border host;
        public VoiceSession voice;
        public CancellationToken cancel;
        public AdvancedMedia? media;
        public ComboBox? mode;
        public StackPanel panel;
        public TextBlock resolutionValue;
        public TextBlock sendFpsValue;
        public TextBlock bitrateValue;
        public TextBlock? captureFpsValue;
        public TextBlock? lossValue;
        /// <summary>
        /// Stops a new renderer stats request from starting while an earlier tick's request is
        /// still awaiting.
        /// </summary>
        public bool polling;
        public StreamRateSampler senderRates;
        public DispatcherTimer timer;
        /// <summary>
        /// Disposed in Stop together with the timer.
        /// </summary>
        public CancellationTokenRegistration stopped;

        internal bool Current()
        {
            // Valid only while this modal is still the window's modal host, the voice session is
            // the same one and cancel has not fired. With media, the window's advanced publisher
            // must also still be this one; without it, the session must still be sharing.
            if (window._modalHost == host && window._voice == voice && !cancel.IsCancellationRequested)
            {
                if (media != null) return window._advancedPublisher == media;
                return voice.IsSharing;
            }
            return false;
        }

        internal async void OnModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // The ChangingPreference guard also absorbs the SelectionChanged that fires when the
            // finally block resets SelectedValue, because the flag is still true at that point.
            if (!Current() || media!.ChangingPreference) return;
            if (mode!.SelectedValue is not string preference || preference == media.Preference) return;
            // Disabling the box and setting the flag allows only one preference request at a time.
            mode.IsEnabled = false;
            media.ChangingPreference = true;
            try
            {
                try
                {
                    await media.Renderer.RequestAsync("preference", new JsonObject { ["preference"] = preference }, cancel, 18);
                    // If cancellation arrives after the renderer answers, nothing is stored and
                    // the finally block puts the old selection back.
                    if (cancel.IsCancellationRequested) return;
                    media.Preference = preference;
                    window.RememberAdvancedPreference(preference);
                }
                catch (Exception) when (cancel.IsCancellationRequested) { }
                catch
                {
                    // Errors raised during cancellation are dropped by the filter above. Other
                    // errors show a notice only if the modal is still current.
                    if (Current()) window.Notice(Localization.T("切换共享偏好失败，请重试。"), NoticeKind.Error);
                }
            }
            finally
            {
                // Resyncs the box with media.Preference, which is the new value after success and
                // the old one after failure. The box therefore never shows a choice that was not
                // applied.
                mode.SelectedValue = media.Preference;
                media.ChangingPreference = false;
                mode.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds one title/value row. The value starts as the placeholder text, and the caller
        /// keeps the returned TextBlock so Update can rewrite it.
        /// </summary>
        internal TextBlock AddRow(string title)
        {
            var row = new DockPanel { Margin = new Thickness(0, 5, 0, 5) };
            row.Children.Add(UiKit.Text(Localization.T(title), 14, "#F2F3F5", false));
            var value = UiKit.Text(Localization.T("暂无数据"), 14, "#F2F3F5", true);
            value.HorizontalAlignment = HorizontalAlignment.Right;
            row.Children.Add(value);
            panel.Children.Add(row);
            return value;
        }

        /// <summary>
        /// Any null metric shows the placeholder. The capture-FPS and loss rows are optional, so a
        /// null TextBlock just skips that row.
        /// </summary>
        internal void Update(double? width, double? height, double? fps, double? megabits, double? captureFps = null, double? loss = null)
        {
            var empty = Localization.T("暂无数据");
            resolutionValue.Text = FormatResolution(width, height, empty);
            sendFpsValue.Text = FormatMetric(fps, "F0", " FPS", empty);
            bitrateValue.Text = FormatMetric(megabits, "F2", " Mbps", empty);
            if (captureFpsValue != null) captureFpsValue.Text = FormatMetric(captureFps, "F0", " FPS", empty);
            if (lossValue != null) lossValue.Text = FormatMetric(loss, "0.##", "%", empty);
        }

        internal async Task PollAsync()
        {
            // Closes the modal only if it is still the host, so a modal that replaced it is not
            // closed.
            if (!Current())
            {
                if (window._modalHost == host) window.CloseModal();
                return;
            }
            if (polling) return;
            // The basic path runs synchronously, so it returns before the polling flag is used.
            if (media == null)
            {
                var statistics = voice.ShareSendStatistics;
                // Sample receives the tick count plus payload bytes and sent frames, and its
                // MegabitsPerSecond fills the bitrate row. It is called whenever statistics exist,
                // even when the FPS check below then blanks the rows.
                var rates = statistics == null ? null : senderRates.Sample(Environment.TickCount64, statistics.PayloadBytes, statistics.SentFrames);
                // A missing statistics object or a frame rate of zero shows placeholders in every
                // row.
                if (statistics != null && statistics.FramesPerSecond > 0)
                    Update(statistics.Width, statistics.Height, statistics.FramesPerSecond, rates?.MegabitsPerSecond);
                else
                    Update(null, null, null, null);
                return;
            }
            // Each poll resyncs the box with the stored preference, except while a change is in
            // flight.
            if (mode != null && !media.ChangingPreference)
            {
                mode.SelectedValue = media.Preference;
                mode.IsEnabled = true;
            }
            polling = true;
            try
            {
                var stats = await media.Renderer.RequestAsync("stats", new JsonObject(), cancel, 3);
                // bitrateKbps is divided by 1000 to get Mbps; for example, 2500 becomes 2.5. A
                // missing value stays null through the lifted division.
                if (Current())
                    Update(ReadStreamMetric(stats, "width"), ReadStreamMetric(stats, "height"), ReadStreamMetric(stats, "sendFps"),
                        ReadStreamMetric(stats, "bitrateKbps") / 1000, ReadStreamMetric(stats, "captureFps"), ReadStreamMetric(stats, "lossPercent"));
            }
            catch (Exception)
            {
                // A failed or timed-out request blanks the rows instead of leaving stale numbers.
                if (Current()) Update(null, null, null, null);
            }
            finally
            {
                // Reset in finally so one failed request cannot block every later tick.
                polling = false;
            }
        }

        /// <summary>
        /// Declared async void to match the timer's event signature. Renderer errors are caught
        /// inside PollAsync.
        /// </summary>
        internal async void OnTick(object? sender, EventArgs e)
        {
            await PollAsync();
        }

        /// <summary>
        /// Closing is queued on the window's dispatcher, so this method may be called from a thread
        /// other than the UI thread.
        /// </summary>
        internal void OnStopped()
        {
            window.Dispatcher.InvokeAsync(CloseIfCurrent);
        }

        internal void CloseIfCurrent()
        {
            if (window._modalHost == host) window.CloseModal();
        }

        /// <summary>
        /// Stops the ticks and the stop callback; afterwards no further polls or closes come from
        /// this instance.
        /// </summary>
        internal void Stop()
        {
            timer.Stop();
            stopped.Dispose();
        }
    }

    sealed class VolumeSlider
    {
        public Func<bool> current;
        public Slider slider;
        public TextBlock value;
        public MainWindow window;
        public string server;
        public int userId;
        public string kind;

        internal void OnChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The Func decides whether this slider still belongs to the visible UI.
            if (!current()) return;
            var volume = (float)slider.Value;
            // The slider value is a fraction; for example, 0.85 displays as "85%".
            value.Text = $"{volume * 100f:F0}%";
            // The volume is stored in settings first, then applied to the live voice session if
            // one exists.
            window._settings.SetUserVolume(server, userId, kind, volume);
            window._voice?.SetRemoteVolume(userId, kind, volume);
        }

        /// <summary>
        /// Reported as info rather than an error, because the volume has already been applied to
        /// the session.
        /// </summary>
        internal void OnSaveFailed(Exception error)
        {
            window.Notice(string.Concat(Localization.T("音量已调整，但保存失败："), UserError.Format(error)), NoticeKind.Info);
        }
    }

    sealed class ChannelMatch
    {
        public int channelId;

        /// <summary>
        /// A missing id reads as 0, so a channelId of 0 matches items that have no id.
        /// </summary>
        internal bool Matches(JsonNode item) => Json.Int(item["id"], 0) == channelId;

        internal bool MatchesOrNull(JsonNode? item) => item != null && Json.Int(item["id"], 0) == channelId;
    }

    sealed class DeleteConfirmation
    {
        public MainWindow window;
        public MessageItem message;
        public SurfaceContext context;
        public long account;
        public string server;
        public int channel;
        public int load;
        public int settings;
        public long modal;
        public int drawer;
        public Border confirmation;
        public string content;
        /// <summary>
        /// The lease's Revision limits the journal reconciliation in Current. OnClosed disposes the
        /// lease.
        /// </summary>
        public MessageChangeJournal.ReadLease lease;
        public bool pending;
        public Action? previousClose;

        internal bool CanDelete() => window.CanDeleteMessage(message);

        internal bool Current()
        {
            // Every recorded generation must still match, the confirmation must still be the modal
            // host and delete permission must hold. The message's content must equal the text
            // shown when asking, both directly and after reconciling it with journal changes since
            // lease.Revision. An edit made while the dialog was open therefore blocks the delete.
            return context.SameSession(window) && account == window._cloudAccountGeneration && server == window._settings.Server
                && channel == window._channelId && load == window._loadGeneration && settings == window._settingsFormGeneration
                && modal == window._modalOpenVersion && drawer == window._drawerGeneration && confirmation == window._modalHost
                && CanDelete() && window.MessageEntryCurrent(message) && content == Json.Str(message.Data["content"], "")
                && window._messageChanges.Reconcile(channel, lease.Revision, [message.Data], Json.Int(message.Data["parentMessageId"], 0), true).Any(MatchesContent);
        }

        internal bool MatchesContent(JsonNode row)
        {
            return Json.Int(row["id"], 0) == message.Id && Json.Str(row["content"], "") == content;
        }

        internal async Task DeleteAsync()
        {
            // pending ignores repeated confirms while a delete is in flight.
            if (pending) return;
            // The check runs before any request, so a message that has changed is never sent for
            // deletion.
            if (!Current()) throw new InvalidOperationException(Localization.T("消息已变化或删除权限已失效，请关闭后重试。"));
            pending = true;
            try
            {
                try
                {
                    await window.MutateMessageActionAsync("messages.delete", new JsonObject { ["messageId"] = message.Id });
                }
                catch (Exception)
                {
                    // A failure is reported only while the confirmation is still current;
                    // otherwise it is silently dropped.
                    if (Current()) throw new InvalidOperationException(Localization.T("未能删除消息，请检查连接后重试。"));
                }
            }
            finally
            {
                pending = false;
            }
        }

        internal void OnClosed()
        {
            // Releases the lease, then passes the close on to any handler chained before this one.
            lease.Dispose();
            previousClose?.Invoke();
        }
    }

    sealed class AttachmentSource
    {
        public AttachmentItem attachment;
        public int fileId;
        public Func<bool> current;
        public SurfaceContext context;
        public MainWindow window;
        public long accessRevision;
        public long permissionRevision;
        public int channelId;
        public MessageItem? source;
        public JsonNode original;
        public int messageId;
        public JsonArray? observedFiles;
        public bool sourceRemoved;
        public ServerConnection connection;

        internal bool IsSource(MessageItem message)
        {
            // A source message id or channel id of zero or less skips that check, leaving only the
            // file-id match.
            if (attachment.SourceMessageId > 0 && message.Id != attachment.SourceMessageId) return false;
            if (attachment.SourceChannelId > 0 && Json.Int(message.Data["channelId"], 0) != attachment.SourceChannelId) return false;
            return HasAttachment(message.Data["files"] as JsonArray, fileId);
        }

        internal bool Current()
        {
            if (current() && context.SameSession(window) && accessRevision == window._messageChannelAccessRevision
                && permissionRevision == window._messageChannelPermissionRevision && window.CanViewAttachmentSource(attachment, channelId))
                return attachment.RevealCurrent?.Invoke() ?? true;
            return false;
        }

        internal bool Unchanged()
        {
            // Compares against the file list captured in original, from the source message if
            // known or else from the attachment itself.
            if (source != null) return window.MessageEntryCurrent(source) && JsonNode.DeepEquals(original, source.Data["files"]);
            return JsonNode.DeepEquals(original, attachment.Data);
        }

        internal void Observe(int channel, int id, JsonArray files)
        {
            if (channel != channelId || id != messageId) return;
            observedFiles = files;
            // The |= keeps sourceRemoved set: once the file is missing, later observations that
            // include it again do not clear it.
            sourceRemoved |= !HasAttachment(files, fileId);
        }

        internal void ObserveRow(int channel, int id, JsonNode? row)
        {
            // A null row is treated as the message having no files, which marks the source
            // removed.
            if (row == null)
            {
                Observe(channel, id, new JsonArray());
                return;
            }
            var files = MessageChangeJournal.CompleteAttachmentFiles(row);
            // A null result from CompleteAttachmentFiles leaves the observed state unchanged.
            if (files != null) Observe(channel, id, files);
        }

        internal bool TryUpdate(JsonArray files)
        {
            if (sourceRemoved) return false;
            // A list entry may wrap the file under "file" or be the file object itself.
            var file = files.OfType<JsonObject>().Select(item => item["file"] as JsonObject ?? item).FirstOrDefault(item => Json.Int(item["id"], 0) == fileId);
            // Access is updated only when name and size still match the attachment, so a different
            // file that reuses the id is rejected.
            if (file == null || Json.Str(file["name"], "") != Json.Str(attachment.Data["name"], "") || Json.Long(file["size"], 0L) != Json.Long(attachment.Data["size"], 0L))
                return false;
            attachment.UpdateAccess(file);
            return true;
        }

        internal Task<JsonNode> QueryOne(int id, CancellationToken token)
        {
            return connection.QueryAsync("messages.getOne", new { messageId = id }, token);
        }
    }

    sealed class BookmarkToggle
    {
        public Func<bool>? current;
        public MainWindow window;
        public MessageItem message;

        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            // A null current callback means the click is always allowed.
            if (!(current?.Invoke() ?? true)) return;
            await window.Safe(Toggle, false, null);
        }

        internal Task Toggle()
        {
            // The bookmark state is read when Toggle runs, so it flips whatever state is current
            // at that moment.
            return window.SetMessageBookmarkAsync(message.Id, !window._bookmarks.Contains(message.Id));
        }
    }

    sealed class InboxTabs
    {
        public SurfaceContext context;
        public MainWindow window;
        public long account;
        public string server;
        public Button unread;
        public Button saved;
        public InboxUnreadApi unreadApi;

        internal bool Current()
        {
            // Valid only while the drawer is still open in inbox mode for the same account and
            // server.
            return context.DrawerCurrent(window) && account == window._cloudAccountGeneration && server == window._settings.Server && window._drawerMode == "inbox";
        }

        internal void Select(string tab)
        {
            if (!Current()) return;
            // The tab is recorded on the window before rendering, so InboxUnreadView.Current can
            // check it.
            window._inboxTab = tab;
            unread.FontWeight = tab == "unread" ? FontWeights.Bold : FontWeights.Normal;
            saved.FontWeight = tab == "bookmarks" ? FontWeights.Bold : FontWeights.Normal;
            if (tab == "bookmarks")
            {
                // The bookmark load is started but not awaited.
                window.RefreshBookmarkListAsync(null);
                return;
            }
            window.RenderInboxUnread(unreadApi);
        }

        internal void OnUnreadClick(object sender, RoutedEventArgs e)
        {
            Select("unread");
        }

        internal void OnBookmarksClick(object sender, RoutedEventArgs e)
        {
            Select("bookmarks");
        }
    }

    sealed class InboxUnreadView
    {
        public SurfaceContext context;
        public MainWindow window;
        public long account;
        public string server;
        public long view;
        public object actionOwner;
        public long modal;
        public long drawerOpen;
        public StackPanel panel;
        public InboxUnreadApi api;

        internal bool SessionCurrent()
        {
            return context.SameSession(window) && account == window._cloudAccountGeneration && server == window._settings.Server;
        }

        internal bool Current()
        {
            // Adds drawer and unread-tab checks to the session check, and requires view to match
            // the window's _bookmarkLoadGeneration.
            return SessionCurrent() && context.DrawerCurrent(window) && window._drawerMode == "inbox" && window._inboxTab == "unread" && view == window._bookmarkLoadGeneration;
        }

        internal int UnreadCount(int id)
        {
            return window.NavigationUnreadCount(id, 0);
        }
    }

    sealed partial class InboxNavigationItem
    {
        public NavigationEntry entry;
        public Button item;
        public InboxUnreadView view;
    }
}
