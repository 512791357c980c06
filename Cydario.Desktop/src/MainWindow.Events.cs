/*
 * Holds the small per-view state objects behind the main window's event editor, cover image
 * handling, login-address reveal, reply quotes and drawer focus return. Each scope captures the
 * controls and context it needs and exposes handlers. Most handlers first call a currency check
 * (current, IsCurrent or StillCurrent), so work that finishes after the user switches account,
 * channel, drawer or modal does nothing. For covers, CoverEditorScope keeps a pending draft beside
 * the last saved file node, and CoverCropScope settles a TaskCompletionSource with either the
 * exported crop or null. EventEditorScope keeps the time zone box, preset picker, start text and
 * place picker in step and gates saving on an access check.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Switches one login record between a masked display and a display of its address and place.
    /// </summary>
    sealed class LoginRevealScope
    {
        public JsonObject login = [];
        public bool revealed;
        public TextBlock address = null!;
        public TextBlock location = null!;
        public Button reveal = null!;
        public Func<bool> current = null!;
        public Panel rows = null!;

        public Task ToggleAsync()
        {
            // A stale toggle clears the rows and leaves revealed unchanged, so blocks that have
            // been detached are never rewritten.
            if (!current())
            {
                rows.Children.Clear();
                return Task.CompletedTask;
            }
            revealed = !revealed;
            string ip = SafeAuditText(Json.Str(login["ip"], ""));
            // Blank parts are dropped before joining, so there are no empty separators; for
            // example country "X", blank region and city "Y" give "X · Y".
            string place = string.Join(" · ", new[]
                {
                    Json.Str(login["country"], ""), Json.Str(login["region"], ""), Json.Str(login["city"], "")
                }
                .Where(value => !string.IsNullOrWhiteSpace(value)).Select(SafeAuditText));
            // The hidden state always shows bullets; the revealed state falls back to the
            // localized unknown label when the value is empty.
            address.Text = revealed ? ip.Length > 0 ? ip : Localization.T("未知") : "•••";
            location.Text = revealed ? place.Length > 0 ? place : Localization.T("未知") : "•••";
            reveal.Content = revealed ? Localization.T("隐藏地址与位置") : Localization.T("显示地址与位置");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Handles the mention checkbox and the clear button for the reply quote of a thread composer.
    /// </summary>
    sealed class ReplyQuoteScope
    {
        public ThreadReadScope scope = null!;
        public MainWindow main = null!;

        public void MentionToggled(object sender, RoutedEventArgs args)
        {
            // The handler ignores changes while the reply is being updated from code, when the
            // quoted message is missing, or when the server lacks the replyMention feature.
            if (!scope.Current() || scope.UpdatingReply || scope.ReplyDraft.ReplyMissing ||
                !main.SupportsServerFeature("replyMention"))
                return;
            // The with expression copies the draft, so ReplyDraft is replaced as a whole instead
            // of being changed in place.
            // An indeterminate (null) checkbox counts as mention on; only an explicit false turns
            // mention off.
            scope.ReplyDraft = scope.ReplyDraft with { ReplyMention = scope.ReplyMention.IsChecked != false };
            main.StoreThreadReplyQuote(scope);
        }

        public void QuoteCleared(object sender, RoutedEventArgs args)
        {
            if (!scope.Current()) return;
            // Clearing the quote also resets ReplyMention to true, so the next quote starts with
            // mention enabled.
            scope.ReplyDraft = scope.ReplyDraft with { ReplyId = null, ReplyMention = true, ReplyLabel = "", ReplyMissing = false };
            main.StoreThreadReplyQuote(scope);
            // The steps run in order: the cleared quote is stored, then rendered, then access is
            // refreshed, and finally the editor is focused if one exists.
            main.RenderThreadReplyQuote(scope);
            main.RefreshThreadReplyAccess();
            scope.ReplyEditor?.Focus();
        }
    }

    /// <summary>
    /// Captures the drawer, load and viewport generations and the origin at open time, so focus can
    /// be returned to the opener after the drawer closes.
    /// </summary>
    sealed class DrawerFocusScope
    {
        public int generation;
        public MainWindow main = null!;
        public int load;
        public DiscussionOrigin origin;
        public int restore;
        public bool restoreFocus;
        public IInputElement? fallbackFocus;

        /// <summary>
        /// Any change to these counters or to the channel means a newer drawer, load or viewport
        /// restore has taken over, and this scope stops.
        /// </summary>
        public bool IsCurrent() => generation == main._drawerGeneration && load == main._loadGeneration &&
            origin.Channel == main._channelId && restore == main._messageViewportRestore;

        public async Task RestoreAsync()
        {
            // The viewport is restored before focus is moved, so the origin message can be
            // realized in the list.
            await main.RestoreMessageViewportAsync(origin.Viewport, origin.Channel, load, restore);
            if (!IsCurrent() || !restoreFocus) return;
            // If the user has already focused a visible element other than the window itself or
            // the fallback, that focus is kept.
            if (Keyboard.FocusedElement is UIElement focused && focused.IsVisible &&
                !ReferenceEquals(focused, main) && !ReferenceEquals(focused, fallbackFocus))
                return;
            FrameworkElement opener = origin.Opener;
            MessageItem? message = main._vm.Messages.FirstOrDefault(item => item.Id == origin.Message);
            if (message != null &&
                main.MessageList.ItemContainerGenerator.ContainerFromItem(message) is ListBoxItem container)
            {
                // The original opener is preferred while it still sits inside the container.
                // Otherwise the code looks for a descendant with the same Name whose DataContext
                // is the origin message, which covers rebuilt item visuals.
                FrameworkElement? target = container.IsAncestorOf(opener) ? opener :
                    VisualDescendants(container).OfType<FrameworkElement>().FirstOrDefault(item =>
                        item.Name == opener.Name && item.DataContext is MessageItem owner && owner.Id == origin.Message);
                // The container is focused instead when the target is unusable or when Focus
                // returns false.
                if (target == null || !target.IsVisible || !target.IsEnabled || !target.Focusable || !target.Focus())
                    container.Focus();
                // Focusing can scroll the list, so the layout is updated and the viewport is
                // restored a second time.
                main.MessageList.UpdateLayout();
                await main.RestoreMessageViewportAsync(origin.Viewport, origin.Channel, load, restore);
                return;
            }
            // When the message has no realized container, focus goes to the composer, then to the
            // new-post button; if neither is available, focus is left alone.
            if (main.Composer.IsVisible && main.Composer.IsEnabled) main.Composer.Focus();
            else if (main.ForumNewPostButton.IsVisible) main.ForumNewPostButton.Focus();
        }
    }

    sealed class CoverStatusScope
    {
        public TextBlock status = null!;
        public JsonNode? file;
        public RemoteImage image = null!;

        /// <summary>
        /// With a file present, a Ready state and a null Source, the text shows the unavailable
        /// message and stays visible; it is hidden only when the preview is Ready and has a source.
        /// </summary>
        public void Update()
        {
            status.Text = file == null ? Localization.T("暂无封面") :
                image.PreviewState == RemoteImage.PlainPreviewState.Loading ? Localization.T("正在加载封面…") :
                Localization.T("封面暂不可用");
            status.Visibility = image.PreviewState == RemoteImage.PlainPreviewState.Ready && image.Source != null ?
                Visibility.Collapsed : Visibility.Visible;
        }

        public void PreviewChanged(object? sender, EventArgs args) => Update();
    }

    /// <summary>
    /// Keeps the pending cover draft apart from file, the last saved cover node, so Reset can
    /// always go back to it.
    /// </summary>
    sealed class CoverEditorScope
    {
        public Grid preview = null!;
        public EventCoverDraft draft = null!;
        public JsonNode? file;
        public TextBlock status = null!;
        public Func<bool> current = null!;
        public MainWindow main = null!;
        public StackPanel panel = null!;

        public void ShowPreview(JsonNode? value)
        {
            preview.Children.Clear();
            BitmapSource? image = draft.Image;
            // A draft image always takes precedence over value. When there is no draft image, the
            // stored node is shown through EventCoverPreview.
            FrameworkElement view = image == null ? EventCoverPreview(value, 130d) :
                new Image { Source = image, Height = 140d, Stretch = Stretch.UniformToFill };
            preview.Children.Add(view);
        }

        public void Saved(JsonNode? value)
        {
            draft.Image = null;
            draft.Dirty = draft.Remove = false;
            // An independent copy is kept, so later edits to the caller's node cannot change the
            // cover that Reset restores.
            file = value?.DeepClone();
            ShowPreview(file);
            status.Text = Localization.T("封面已保存。");
        }

        public async Task PickAsync()
        {
            if (!current() || !main.SupportsServerFeature("eventCovers")) return;
            string? path;
            // An injected picker, when set, replaces the system open-file dialog.
            if (main._eventCoverFilePicker != null)
            {
                path = main._eventCoverFilePicker();
            }
            else
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = Localization.T("选择活动封面"),
                    Filter = Localization.T("图片|*.png;*.jpg;*.jpeg;*.webp;*.gif")
                };
                path = dialog.ShowDialog(Window.GetWindow(panel)) == true ? dialog.FileName : null;
            }
            // The currency check runs again after the modal picker, because the context may have
            // changed while it was open.
            if (path == null || !current()) return;
            try
            {
                BitmapSource picked = await main.ReadProfileImageAsync(path);
                if (!current()) return;
                BitmapSource? cropped = await main.CropEventCoverAsync(picked, Window.GetWindow(panel), current);
                // A null crop means the crop was cancelled, so the draft is left as it was.
                if (!current() || cropped == null) return;
                draft.Image = cropped;
                draft.Remove = false;
                draft.Dirty = true;
                ShowPreview(null);
                status.Text = Localization.T("封面草稿尚未上传，保存活动后生效。");
            }
            catch (Exception ex) when (!current())
            {
                // Exceptions are swallowed and logged only when the view has gone stale; while the
                // view is current they propagate to the caller.
                AppLog.Write("event-cover-stale", ex.GetType().Name);
            }
        }

        public Task RemoveAsync()
        {
            if (current())
            {
                draft.Image = null;
                // Setting Dirty together with Remove marks the cover for deletion, which takes
                // effect only when the event is saved.
                draft.Dirty = true;
                draft.Remove = true;
                ShowPreview(null);
                status.Text = Localization.T("保存活动后移除封面。");
            }
            return Task.CompletedTask;
        }

        public Task ResetAsync()
        {
            if (current())
            {
                draft.Image = null;
                draft.Dirty = draft.Remove = false;
                ShowPreview(file);
                status.Text = Localization.T("已恢复原封面，尚未提交任何更改。");
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Runs one crop dialog and settles result exactly once, with the export on apply or null
    /// otherwise.
    /// </summary>
    sealed class CoverCropScope
    {
        public TaskCompletionSource<BitmapSource?> result = null!;
        public FixedSurface? surface;
        public Func<bool> current = null!;
        public Window owner = null!;
        public ImageCropSurface crop = null!;
        public Slider zoom = null!;
        public Border? editor;

        public void Close()
        {
            // Because TrySetResult is used, the null here is ignored after ApplyAsync has already
            // set the export, and Close can run several times without error.
            result.TrySetResult(null);
            if (surface == null) return;
            surface.Content = null;
            surface.Close();
            if (current() && owner.IsVisible) owner.Activate();
        }

        public void ZoomMoved(object sender, RoutedPropertyChangedEventArgs<double> args) => crop.Zoom = zoom.Value;

        public void CropZoomChanged(double value)
        {
            // The .001 tolerance stops the slider and the crop surface from echoing the same zoom
            // value back and forth.
            if (Math.Abs(zoom.Value - value) > .001) zoom.Value = value;
        }

        public Task CancelAsync()
        {
            Close();
            return Task.CompletedTask;
        }

        public Task ApplyAsync()
        {
            // When the view is stale, no export is taken and the result settles as null.
            if (current()) result.TrySetResult(crop.Export());
            Close();
            return Task.CompletedTask;
        }

        public void EditorUnloaded(object sender, RoutedEventArgs args) => Close();

        public void SurfaceClosed(object? sender, EventArgs args)
        {
            // The Unloaded handler is removed first, so the editor unloading while the surface
            // goes away does not run Close again.
            if (editor != null) editor.Unloaded -= EditorUnloaded;
            result.TrySetResult(null);
        }
    }

    /// <summary>
    /// Backs the create or edit form for one scheduled event inside a modal host.
    /// </summary>
    sealed class EventEditorScope
    {
        public int account;
        public MainWindow main = null!;
        public string? token;
        public int workspaceCommunity;
        public ServerConnection? connection;
        public Border host = null!;
        public JsonNode? existing;
        public string zoneId = "";
        public TextBox zone = null!;
        public TextBlock zoneLabel = null!;
        public ComboBox quickZone = null!;
        public JsonNode? current;
        public ComboBox place = null!;
        public TextBox start = null!;
        public TextBox location = null!;
        public TextBlock preview = null!;
        public List<EventZone> knownZones = [];
        public int accessVersion;
        public EventApi api = null!;
        public int community;
        public bool authorized;
        public TextBlock state = null!;
        public bool changedRemotely;
        public Button save = null!;
        public EventCoverDraft? cover;

        /// <summary>
        /// The form stays live only while the account, token, community, server connection and
        /// modal host are unchanged and the server still supports scheduled events.
        /// </summary>
        public bool StillCurrent() => account == main._ownId && token == main._token &&
            workspaceCommunity == main._communityId && connection == main._server &&
            ReferenceEquals(host, main._modalHost) && main.SupportsServerFeature("scheduledEvents");

        /// <summary>
        /// A channel qualifies if the user can create events in it, or if it is the channel of the
        /// event being edited, so an edit keeps its own channel even without create rights.
        /// </summary>
        public bool ChannelAllowed(JsonNode? c) =>
            c != null && Json.Bool(c["canCreate"], false) ||
            (existing == null ? null : (int?)Json.Int(existing["channelId"], 0)) ==
            (c == null ? null : (int?)Json.Int(c["id"], 0));

        /// <summary>
        /// When there is no existing event, Kind is compared against null.
        /// </summary>
        public bool MatchesExisting(EventPlace p) =>
            p.Kind == (existing == null ? null : Json.Str(existing["kind"], "")) &&
            p.ChannelId == (existing?["channelId"] == null ? null : (int?)Json.Int(existing!["channelId"], 0));

        public bool IsSavedZone(EventZone z) => z.Id == zoneId;

        public void SyncZoneMode()
        {
            // Only the custom preset shows the free-text zone box and its label.
            zone.Visibility = zoneLabel.Visibility = ((EventZone)quickZone.SelectedItem!).Id == "custom" ?
                Visibility.Visible : Visibility.Collapsed;
        }

        public void RefreshState()
        {
            // An active event locks place, zone and start time. Location is editable only for an
            // external place kind on an event that is not active.
            bool active = current != null && Json.Str(current["status"], "") == "active";
            place.IsEnabled = quickZone.IsEnabled = zone.IsEnabled =
                start.IsEnabled = !active;
            location.IsEnabled = !active && ((EventPlace)place.SelectedItem!).Kind == "external";
        }

        public void UpdatePreview()
        {
            try
            {
                // Parse throws ArgumentException for bad input, and its message is used as the
                // localization key for the preview text.
                long milliseconds = ScheduledEventTime.Parse(start.Text, zone.Text);
                preview.Text = $"UTC {DateTimeOffset.FromUnixTimeMilliseconds(milliseconds):yyyy-MM-dd HH:mm} · " +
                    Localization.T("本机时间 ") + DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
            catch (ArgumentException ex) { preview.Text = Localization.T(ex.Message); }
        }

        public void QuickZoneChanged(object sender, SelectionChangedEventArgs args)
        {
            // Writing a preset id into the box raises ZoneChanged, which reselects that preset and
            // refreshes the preview. Choosing custom keeps the typed text.
            if (quickZone.SelectedItem is EventZone selected && selected.Id != "custom") zone.Text = selected.Id;
            SyncZoneMode();
        }

        public void StartChanged(object sender, TextChangedEventArgs args) => UpdatePreview();

        public void ZoneChanged(object sender, TextChangedEventArgs args)
        {
            // Typed text that matches a known zone id selects that preset; unknown text leaves the
            // selection as it was.
            var selected = knownZones.FirstOrDefault(z => z.Id == zone.Text);
            if (selected != null) quickZone.SelectedItem = selected;
            UpdatePreview();
        }

        public void PlaceChanged(object sender, SelectionChangedEventArgs args) => RefreshState();

        public void ApplyAccess()
        {
            if (!StillCurrent()) return;
            // Save and the cover view are enabled only when the user is authorized and the event
            // has not changed remotely.
            save.IsEnabled = authorized && !changedRemotely;
            if (cover != null) cover.View.IsEnabled = authorized && !changedRemotely;
        }

        public Task ReturnToListAsync() =>
            StillCurrent() ? main.ShowScheduledEventsAsync(api, null, community) : Task.CompletedTask;

        public void BeginAccessCheck()
        {
            if (!StillCurrent()) return;
            // Starting a new check bumps accessVersion and clears authorization, so save stays
            // disabled until authorized is set and ApplyAccess runs.
            accessVersion++;
            authorized = false;
            save.IsEnabled = false;
            state.Text = Localization.T("正在核对活动权限…");
        }
    }
}
