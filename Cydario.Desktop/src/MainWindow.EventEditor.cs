/*
 * Manages the main window's channel sidebar, which switches between a docked column and an overlay
 * drawer, and shows a tooltip for a channel name cut off in a keyboard-focused row. It records and
 * restores the message scroll position and focus around the discussion drawer. It builds the
 * scheduled-event editor, whose cover draft is cropped locally and uploaded only when the event is
 * saved. It also copies event links and routes clicked message URLs either to in-app navigation or
 * to external opening, with confirmation where needed. Async continuations re-check a liveness
 * predicate or the generation counters, so work started for an editor, account or load that has
 * since changed stops without touching the new state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The default is 300 until the user resizes the sidebar. After that the stored width is
    /// clamped to 200–400, so a stored 450 gives 400 and a stored 150 gives 200.
    /// </summary>
    private double PreferredSidebarWidth => !_settings.SidebarWidthCustomized ? 300 : Math.Clamp(_settings.SidebarWidth, 200, 400);
    /// <summary>
    /// Sets every column, span and size on each call, not only when the mode changes, so it must be
    /// re-run whenever the sidebar width changes as well.
    /// </summary>
    private void ApplyChannelTreeLayout(bool compact, double sidebarWidth)
    {
        // The toggle is reset only when the mode changes. On entering compact mode the drawer
        // stays open only if the sidebar held keyboard focus, so focus is not stranded in a
        // collapsed panel. On leaving compact mode the toggle is unchecked.
        if (compact != _channelTreeCompact) {
            ChannelTreeToggle.IsChecked = compact && ChannelSidebar.IsKeyboardFocusWithin;
            _channelTreeCompact = compact;
        }
        ChannelTreeToggle.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        SidebarColumn.MinWidth = compact ? 0 : 200;
        // In compact mode the column shrinks to zero, and the sidebar instead spans three columns
        // above the content with ZIndex 2, overlaying it at a fixed width.
        SidebarColumn.Width = new GridLength(compact ? 0 : sidebarWidth);
        SidebarSeparatorColumn.Width = new GridLength(compact ? 0 : 4);
        SidebarSplitter.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumnSpan(ChannelSidebar, compact ? 3 : 1);
        Panel.SetZIndex(ChannelSidebar, compact ? 2 : 0);
        ChannelSidebar.Width = compact ? sidebarWidth : double.NaN;
        ChannelSidebar.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        // In compact mode visibility follows the toggle. When docked, the sidebar is always
        // visible.
        ChannelSidebar.Visibility = compact && !ChannelTreeToggle.IsChecked.GetValueOrDefault() ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumnSpan(ConnectionDock, compact ? 4 : 2);
        // The compact dock covers the server rail plus the sidebar, minus its own margins. A rail
        // of 72, a sidebar of 300 and margins of 8 and 8 give a width of 356.
        ConnectionDock.Width = compact ? ServerRailColumn.Width.Value + sidebarWidth - ConnectionDock.Margin.Left - ConnectionDock.Margin.Right : double.NaN;
        ConnectionDock.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        Grid.SetRowSpan(MainContentGrid, compact ? 1 : 3);
    }
    /// <summary>
    /// With channelTree the sidebar is laid out first: it turns into the overlay drawer when the
    /// window leaves the content less than 560 px beside the server rail and the sidebar. The
    /// discussion drawer is laid out after it.
    /// </summary>
    private void UpdateDrawerLayout(bool channelTree)
    {
        if (channelTree)
            ApplyChannelTreeLayout(ActualWidth - ServerRailColumn.Width.Value - PreferredSidebarWidth < 560, PreferredSidebarWidth);
        UpdateDrawerLayout();
    }
    /// <summary>
    /// The layout is refreshed first, so the visibility check below sees the drawer's new state.
    /// Focus then moves into the drawer: the selected row if it accepts focus, otherwise the list
    /// itself.
    /// </summary>
    private void ChannelTreeToggle_Click(object sender, RoutedEventArgs e)
    {
        UpdateDrawerLayout(true);
        // When the click closed the drawer, keyboard focus stays on the toggle.
        if (ChannelSidebar.Visibility != Visibility.Visible)
        {
            return;
        }
        ListBox activeTree = IsHome ? _directList! : ChannelList;
        object? selected = activeTree.SelectedItem;
        if (selected is not null)
        {
            // Forcing layout makes the list generate containers, so ContainerFromItem can find the
            // row in a list that was just shown. Without it the lookup can return null and focus
            // falls back to the whole list.
            activeTree.UpdateLayout();
            if (activeTree.ItemContainerGenerator.ContainerFromItem(selected) is ListBoxItem current && current.Focus())
            {
                return;
            }
        }
        activeTree.Focus();
    }
    /// <summary>
    /// Returns true only when an open compact drawer was actually closed, so callers can tell
    /// whether anything happened.
    /// </summary>
    private bool TryCloseChannelTree()
    {
        if (!_channelTreeCompact || !ChannelTreeToggle.IsChecked.GetValueOrDefault())
        {
            return false;
        }
        // Focus moves to the toggle before the sidebar collapses, so it is not left inside a
        // hidden panel.
        ChannelTreeToggle.Focus();
        ChannelTreeToggle.IsChecked = false;
        UpdateDrawerLayout(true);
        return true;
    }
    private void SidebarChannelRow_Focused(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Handles only the row itself gaining focus, not its children, and only rows bound to a
        // ChannelItem.
        if (sender is not ListBoxItem { DataContext: ChannelItem channel } row || e.NewFocus != row)
        {
            return;
        }
        // Deferred to Loaded priority so the label has been measured. The row may have lost focus
        // by then, which the first check catches.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!row.IsKeyboardFocused)
            {
                return;
            }
            TextBlock? label = VisualDescendants(row).OfType<TextBlock>().FirstOrDefault(item => item.Name == "ChannelLabel");
            if (label is null || double.IsNaN(label.ActualWidth))
            {
                return;
            }
            // Measures the full name in the label's font, size and DPI. A name that measures 180
            // px in a 150 px label opens the tooltip; one that measures 120 px does not.
            if (new FormattedText(channel.Name, CultureInfo.CurrentUICulture, label.FlowDirection,
                new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch),
                label.FontSize, label.Foreground, VisualTreeHelper.GetDpi(label).PixelsPerDip).Width <= label.ActualWidth)
            {
                return;
            }
            // The tooltip is kept so that the blur handler can close it and clear the field.
            _focusedChannelName = new ToolTip { Content = channel.Name, PlacementTarget = row, Placement = PlacementMode.Right, IsOpen = true };
        }), DispatcherPriority.Loaded);
    }
    private void SidebarChannelRow_Blurred(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_focusedChannelName is null)
        {
            return;
        }
        _focusedChannelName.IsOpen = false;
        _focusedChannelName = null;
    }
    /// <summary>
    /// Returns null unless the opener sits inside the message list, so only discussions opened from
    /// a message get a return position. AtLatest is forced off so that restoring returns to this
    /// spot instead of jumping to the newest message.
    /// </summary>
    private DiscussionOrigin? CaptureDiscussionOrigin(int channel, int root, MessageItem source, FrameworkElement? opener)
    {
        if (opener is null || !MessageList.IsAncestorOf(opener))
        {
            return null;
        }
        MessageViewport anchor = CaptureMessageViewport() with { AtLatest = false };
        ScrollViewer? viewer = MessageScrollViewer();
        // When the source message's container is realized, the anchor is pinned to that message
        // and its offset in the viewer. A message 240 px below the viewer top gives Top 240.
        if (viewer is not null && MessageList.ItemContainerGenerator.ContainerFromItem(source) is FrameworkElement itemElement)
        {
            double y = itemElement.TransformToAncestor(viewer).Transform(new Point()).Y;
            anchor = anchor with { MessageId = source.Id, Top = y };
        }
        return new DiscussionOrigin(channel, root, source.Id, opener, anchor);
    }
    private void FocusDiscussionComposer(ThreadReadScope scope)
    {
        // Acts only when the discussion being opened matches the recorded origin's channel and
        // root.
        if (_discussionOrigin is not { } origin || origin.Root != scope.Root || origin.Channel != scope.Channel)
        {
            return;
        }
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!scope.Current() || TopFixedSurface is not null || scope.ReplyEditor is not { IsVisible: true, IsEnabled: true } composer)
            {
                return;
            }
            // Does not take focus away from the user. It goes ahead only when focus is nowhere
            // visible, is on the opener, is on the window itself, or is already inside the drawer.
            if (Keyboard.FocusedElement is UIElement focus && focus.IsVisible && focus != origin.Opener && focus != this &&
                !DrawerPanel.IsAncestorOf(focus))
            {
                return;
            }
            composer.Focus();
        }), DispatcherPriority.Loaded);
    }
    /// <summary>
    /// The file node is deep-cloned because a JsonNode can have only one parent, and the caller's
    /// tree stays untouched. CoverStatusScope keeps the status line in step with the preview state.
    /// </summary>
    private static FrameworkElement EventCoverPreview(JsonNode? file, double height)
    {
        Grid root = new() { Height = height, Margin = new Thickness(0, 6, 0, 10), Background = UiKit.Brush("#232428"), ClipToBounds = true };
        CoverStatusScope scope = new() { file = file, status = UiKit.Text("", 12, "#949BA4", false) };
        scope.image = new RemoteImage { File = file?.DeepClone(), Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
        scope.status.HorizontalAlignment = HorizontalAlignment.Center;
        scope.status.VerticalAlignment = VerticalAlignment.Center;
        root.Children.Add(scope.image);
        root.Children.Add(scope.status);
        // The status is re-evaluated on every preview state change, and once right away for the
        // initial state.
        scope.image.PreviewStateChanged += scope.PreviewChanged;
        scope.Update();
        AutomationProperties.SetName(root, Cydario.Core.Localization.T("活动封面"));
        return root;
    }
    /// <summary>
    /// The draft holds a cover change that has not been sent: Image is a pending local image, and
    /// Dirty with Remove is a pending removal. Nothing here calls the server. CoverEditorScope does
    /// the picking, removal and revert; the current delegate is the editor's liveness check.
    /// </summary>
    private EventCoverDraft CreateEventCoverDraft(JsonNode? file, Func<bool> current)
    {
        CoverEditorScope scope = new() { main = this, current = current, file = file?.DeepClone(), panel = new StackPanel() };
        UiKit.Label(scope.panel, Cydario.Core.Localization.T("活动封面"));
        scope.preview = new Grid { Height = 140 };
        scope.panel.Children.Add(scope.preview);
        scope.status = UiKit.Text(Cydario.Core.Localization.T("选图仅保存在此草稿，保存活动时才会上传。"), 12, "#949BA4", false);
        scope.panel.Children.Add(scope.status);
        scope.draft = new EventCoverDraft { View = scope.panel, Accept = scope.Saved };
        scope.ShowPreview(scope.file);
        WrapPanel actions = new(); scope.panel.Children.Add(actions);
        EventButton(actions, Cydario.Core.Localization.T("选择封面…"), scope.PickAsync, false);
        EventButton(actions, Cydario.Core.Localization.T("移除封面"), scope.RemoveAsync, false);
        EventButton(actions, Cydario.Core.Localization.T("撤销封面更改"), scope.ResetAsync, false);
        return scope.draft;
    }
    private Task<BitmapSource?> CropEventCoverAsync(BitmapSource source, Window owner, Func<bool> current)
    {
        // Continuations run asynchronously, so code awaiting the task does not run inside the
        // window's button or close handlers. TrySetResult makes the cancel, confirm, close and
        // unload paths idempotent: whichever runs first decides the result.
        TaskCompletionSource<BitmapSource?> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        StackPanel panel = new() { Margin = new Thickness(20) };
        FixedSurface? window = null;
        panel.Children.Add(UiKit.Text(Cydario.Core.Localization.T("拖动和缩放封面。动图将使用当前静态画面。"), 13, "#F2F3F5", false));
        ImageCropSurface crop = new(source, avatar: false);
        panel.Children.Add(crop);
        Slider zoom = new() { Minimum = 1, Maximum = 4, Value = 1 };
        AutomationProperties.SetName(zoom, Cydario.Core.Localization.T("图片缩放"));
        panel.Children.Add(zoom);
        // The slider and the crop surface sync both ways. When ZoomChanged sets the slider,
        // ValueChanged fires again and re-applies the same zoom value.
        zoom.ValueChanged += (_, _) => { crop.Zoom = zoom.Value; crop.Focus(); };
        crop.ZoomChanged += value => zoom.Value = value;
        WrapPanel actions = new(); panel.Children.Add(actions);
        EventButton(actions, Cydario.Core.Localization.T("取消"), () => { result.TrySetResult(null); window?.ForceClose(); return Task.CompletedTask; }, false);
        EventButton(actions, Cydario.Core.Localization.T("使用此封面"), async () =>
        {
            // If the crop is cancelled, the window stays open and the task stays pending. Any
            // other failure faults the task, and the window then closes.
            try { result.TrySetResult(crop.Export()); }
            catch (OperationCanceledException) { return; }
            catch (Exception error) { result.TrySetException(error); }
            window?.ForceClose();
        }, true);
        window = CreateFloatingSurface(Cydario.Core.Localization.T("裁切活动封面"), UiKit.Scroll(panel), 620, 490, () => result.TrySetResult(null), 360);
        window.Owner = owner;
        // The modal host is captured when the window opens, and the crop window closes when that
        // host unloads.
        Border? editor = _modalHost;
        if (editor is not null)
        {
            editor.Unloaded += (_, _) => window.ForceClose(); // The draft dies with the event editor.
        }
        // The last safety net: any close not already handled resolves the task to null, so an
        // awaiting caller never hangs.
        window.Closed += (_, _) => { if (!result.Task.IsCompleted) { result.TrySetResult(null); } };
        window.Show();
        crop.Focus();
        return result.Task;
    }

    /// <summary>
    /// Uses the injected upload delegate when it is set. Otherwise the bitmap is encoded to a PNG
    /// in the temp folder and that path is uploaded. The finally block deletes the file whether the
    /// upload succeeds or throws.
    /// </summary>
    private async Task<string> UploadEventCoverAsync(BitmapSource image)
    {
        if (_eventCoverUpload is { } replacement)
        {
            return await replacement(image);
        }
        // The "N" Guid format gives 32 hex digits with no hyphens, so concurrent uploads get
        // distinct file names.
        string path = Path.Combine(Path.GetTempPath(), "cydario-event-cover-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (FileStream stream = File.Create(path)) { encoder.Save(stream); }
            return await UploadAsync(path, null, null);
        }
        finally
        {
            if (File.Exists(path)) { File.Delete(path); }
        }
    }
    /// <summary>
    /// Copies only the editable fields, in a fixed order, so two nodes with the same values but
    /// extra or reordered properties give the same string. A missing field is written as null, so
    /// an event without endsAt yields "endsAt":null.
    /// </summary>
    private static string EventValuesSignature(JsonNode value)
    {
        JsonObject clone = [];
        foreach (string field in new[] { "title", "description", "kind", "channelId", "location", "startsAt", "endsAt", "timeZone" })
        {
            clone[field] = value[field]?.DeepClone();
        }
        return clone.ToJsonString(null);
    }
    /// <summary>
    /// Snapshots the account, token, community, workspace and server when the editor opens.
    /// isCurrent compares these with the live values and checks that this modal is still active, so
    /// async work from this editor stops after any switch.
    /// </summary>
    private void ShowEventEditor(JsonNode? existing, JsonNode catalog, EventApi api, int? scopeCommunity = null)
    {
        RequireEvents();
        // The community comes from the explicit scope if one is given, else the current community
        // for a new event, else the existing event's communityId.
        int account = _ownId, community = scopeCommunity ?? (existing is null ? _communityId : Json.Int(existing["communityId"]));
        string token = _token;
        int workspaceCommunity = _communityId;
        ServerConnection? connection = _server;
        _scheduledSurfaceCommunity = community;
        StackPanel panel = OpenModal(existing is null ? Cydario.Core.Localization.T("创建计划活动") : Cydario.Core.Localization.T("编辑计划活动"), 620, false);
        Border? host = _modalHost;
        var places = Json.Arr(catalog["voiceChannels"]).Where(c => Json.Str(c["type"]) == "VOICE" && (Json.Bool(c["canCreate"]) || existing is not null && Json.Int(existing["channelId"]) == Json.Int(c["id"])))
            .Select(c => new EventPlace("voice", Json.Int(c["id"]), "♪ " + Json.Str(c["name"]))).ToList();
        // The external place is also offered when the existing event is already external, so
        // editing it keeps its place even without permission to create new external events.
        if (Json.Bool(catalog["canCreateExternal"]) || Json.Str(existing?["kind"], "") == "external")
        {
            places.Add(new EventPlace("external", null, Cydario.Core.Localization.T("其他地点")));
        }
        // Stops with a notice when there is no place to choose, or when an existing event cannot
        // be managed or is completed or canceled.
        if (places.Count == 0 || existing is not null && (!Json.Bool(existing["canManage"]) || Json.Str(existing["status"], "") is "completed" or "canceled"))
        {
            UiKit.Label(panel, Cydario.Core.Localization.T("当前没有创建或编辑此活动的权限。"));
            return;
        }
        TextBox title = UiKit.Input(panel, Cydario.Core.Localization.T("活动名称"), Json.Str(existing?["title"], ""), 100, false);
        TextBox description = UiKit.Input(panel, Cydario.Core.Localization.T("活动说明"), Json.Str(existing?["description"], ""), 2000, true);
        ComboBox place = UiKit.Select(panel, Cydario.Core.Localization.T("活动地点"), places,
            places.FirstOrDefault(p => p.Kind == Json.Str(existing?["kind"], "") && p.ChannelId == (existing?["channelId"] == null ? (int?)null : Json.Int(existing["channelId"], 0))) ?? places[0]);
        TextBox location = UiKit.Input(panel, Cydario.Core.Localization.T("地点或网址（仅显示文本）"), Json.Str(existing?["location"], ""), 1000, false);
        string zoneId = existing is null ? Cydario.Core.ScheduledEventTime.LocalZoneId : Json.Str(existing["timeZone"], "");
        // The local zone comes first. DistinctBy keeps the first entry for each id, so when the
        // local zone is UTC the labelled local entry stays and the plain UTC entry is dropped.
        List<EventZone> knownZones = [new(Cydario.Core.ScheduledEventTime.LocalZoneId, Cydario.Core.Localization.T("本机所在时区") + " · " + Cydario.Core.ScheduledEventTime.LocalZoneId), new("Asia/Shanghai", Cydario.Core.Localization.T("北京时间")), new("Asia/Tokyo", Cydario.Core.Localization.T("东京时间")), new("America/New_York", Cydario.Core.Localization.T("美国东部时间")), new("America/Los_Angeles", Cydario.Core.Localization.T("美国西部时间")), new("Europe/London", Cydario.Core.Localization.T("伦敦时间")), new("UTC", "UTC")];
        knownZones = [.. knownZones.DistinctBy(z => z.Id)];
        EventZone custom = new("custom", Cydario.Core.Localization.T("其他时区…"));
        knownZones.Add(custom);
        ComboBox quickZone = UiKit.Select(panel, Cydario.Core.Localization.T("活动时区"), knownZones,
            knownZones.FirstOrDefault(z => z.Id == zoneId) ?? custom);
        TextBox zone = UiKit.Input(panel, Cydario.Core.Localization.T("自定义时区（例如 Asia/Shanghai）"), zoneId, 100, false);
        // Takes the TextBlock that was added most recently at this point, which becomes the line
        // describing the zone.
        TextBlock zoneLabel = panel.Children.OfType<TextBlock>().Last();
        Action refreshZone = () => zoneLabel.Text = string.Format(Cydario.Core.Localization.T("活动时间按 {0} 计算和显示。"), zone.Text);
        refreshZone();
        // A new event's start defaults to 24 hours from now, formatted in the zone shown in the
        // text box.
        long startDefault = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds();
        TextBox start = UiKit.Input(panel, Cydario.Core.Localization.T("开始时间（yyyy-MM-dd HH:mm）"), Cydario.Core.ScheduledEventTime.Format(existing is null ? startDefault : Json.Long(existing["startsAt"]), zone.Text), 16, false);
        // The end field is left blank when the event has no endsAt.
        TextBox end = UiKit.Input(panel, Cydario.Core.Localization.T("结束时间（语音活动可留空）"), existing?["endsAt"] is { } endValue ? Cydario.Core.ScheduledEventTime.Format(Json.Long(endValue), zone.Text) : "", 16, false);
        TextBlock preview = UiKit.Text("", 12, "#949BA4", false); panel.Children.Add(preview);
        UiKit.Label(panel, Cydario.Core.Localization.T("未开始且迟到超过 8 小时的活动会自动取消；到达结束时间后自动结束。"));
        TextBlock state = UiKit.Text("", 13, "#F2F3F5", false);
        StackPanel footer = new() { Margin = new Thickness(24, 8, 24, 16) };
        footer.Children.Add(state);
        WrapPanel actions = new(); footer.Children.Add(actions);
        SetModalFooter(footer);
        StackPanel conflict = new(); panel.Children.Add(conflict);
        // Edits work on a private copy, so the caller's node is never changed.
        JsonNode? current = existing?.DeepClone();
        int revision = Json.Int(current?["revision"]);
        string lastPayload = "", requestId = "";
        bool saving = false, authorized = true, changedRemotely = false;
        int accessVersion = 0;
        // The baseline signature is empty for a new event, so any entered values differ from it.
        string savedSignature = current is null ? "" : EventValuesSignature(current);
        bool coverUncertain = false;
        bool isCurrent() => ActiveModal(host, panel) && account == _ownId && workspaceCommunity == _communityId && token == _token && connection == _server;
        // The cover section appears only when the server supports event covers, and it shares the
        // editor's liveness check.
        EventCoverDraft? cover = SupportsServerFeature("eventCovers") ? CreateEventCoverDraft(existing?["cover"], isCurrent) : null;
        if (cover is not null) { panel.Children.Insert(4, cover.View); }
        EventEditorScope scope = new()
        {
            account = account, main = this, token = token, workspaceCommunity = workspaceCommunity, connection = connection,
            host = host!, existing = existing, zoneId = zoneId, zone = zone, zoneLabel = zoneLabel, quickZone = quickZone,
            current = current, place = place, start = start, location = location, preview = preview, knownZones = knownZones,
            accessVersion = accessVersion, api = api, community = community, authorized = authorized, state = state,
            changedRemotely = changedRemotely, cover = cover
        };
        quickZone.SelectionChanged += scope.QuickZoneChanged;
        zone.TextChanged += scope.ZoneChanged;
        zone.TextChanged += (_, _) => refreshZone();
        start.TextChanged += scope.StartChanged;
        place.SelectionChanged += scope.PlaceChanged;
        place.SelectionChanged += (_, _) => { scope.BeginAccessCheck(); _ = CheckAccessAsync(); };
        scope.SyncZoneMode();
        scope.RefreshState();
        scope.UpdatePreview();
        EventButton(actions, Cydario.Core.Localization.T("返回活动列表"), scope.ReturnToListAsync, false);
        scope.save = EventButton(actions, Cydario.Core.Localization.T("保存"), SaveAsync, true);
        // A change notification for the community rechecks the form's access and revision, as the
        // detail view rechecks its permissions.
        _invalidateScheduledEvents = scope.BeginAccessCheck;
        _reloadScheduledEvents = () => scope.StillCurrent() ? CheckAccessAsync() : Task.CompletedTask;
        scope.BeginAccessCheck();
        _ = CheckAccessAsync();

        // Re-checks permissions after the form changes. A new event (scope.current null) reads creation
        // rights from a one-item list query. An existing event is fetched by id and its revision is
        // compared with the one the form was loaded from. The method then decides whether Save is
        // enabled.
        async Task CheckAccessAsync()
        {
            if (!scope.StillCurrent()) return;
            // Incrementing the version invalidates earlier in-flight checks, so a slower older
            // response fails the version comparisons below and cannot overwrite a newer result.
            var check = ++scope.accessVersion;
            try
            {
                if (scope.current == null)
                {
                    var latestEvents = await api.Query("list", new JsonObject { ["communityId"] = community, ["limit"] = 1 });
                    if (!scope.StillCurrent() || check != scope.accessVersion) return;
                    var selectedPlace = (EventPlace)place.SelectedItem!;
                    // External places need canCreateExternal. Other places need a voiceChannels entry
                    // with the same id and canCreate true. For example, ChannelId 7 with an entry
                    // {id:7, canCreate:false} is not authorized, and a null response is never
                    // authorized.
                    scope.authorized = selectedPlace.Kind == "external"
                        ? latestEvents != null && Json.Bool(latestEvents["canCreateExternal"], false)
                        : latestEvents != null && Json.Arr(latestEvents["voiceChannels"]).Any(c => c != null && Json.Int(c["id"], 0) == selectedPlace.ChannelId && Json.Bool(c["canCreate"], false));
                    state.Text = scope.authorized ? "" : Localization.T("权限已改变，填写内容已保留，当前不能保存。");
                }
                else
                {
                    var latest = await api.Query("get", new JsonObject { ["eventId"] = Json.Int(scope.current["id"], 0) });
                    if (!scope.StillCurrent() || check != scope.accessVersion) return;
                    // Managing also needs the event to still be scheduled or active, so a cancelled or
                    // ended event blocks saving even with canManage.
                    scope.authorized = latest != null && Json.Bool(latest["canManage"], false)
                        && Json.Str(latest["status"], "") is "scheduled" or "active";
                    // Counts as a remote change when the cover result is unconfirmed, when there is no
                    // response, or when the revision differs. For example, the form loaded at revision
                    // 3 and the server returns 4.
                    scope.changedRemotely = coverUncertain || latest == null || Json.Int(latest["revision"], 0) != revision;
                    // Cleared on every check so repeated checks do not stack old comparison panels.
                    conflict.Children.Clear();
                    if (!scope.authorized) state.Text = Localization.T("权限或活动状态已改变，填写内容已保留，当前不能保存。");
                    else if (scope.changedRemotely && latest != null)
                    {
                        state.Text = Localization.T("活动已在其他地方更新。你的填写已保留，请先比较最新版本。");
                        if (coverUncertain)
                        {
                            UiKit.Label(conflict, Localization.T("活动内容已保存，但封面结果尚未确认。请核对服务器封面；保留草稿重试会重新上传，不会重复创建活动。"));
                            conflict.Children.Add(EventCoverPreview(latest["cover"], 120));
                            UiKit.Label(conflict, Localization.T("采用服务器版本会替换本表单的全部填写和封面；保留我的填写会按最新版本重新保存差异。"));
                        }
                        UiKit.Label(conflict, Localization.T("服务器版本：") + Json.Str(latest["title"], "") + " · " + EventWhen(latest) + " · " + Json.Str(latest["description"], ""));
                        EventButton(conflict, Localization.T("采用服务器版本"), () =>
                        {
                            // Rebuilds the editor from the server copy, discarding the user's values.
                            if (scope.StillCurrent()) ShowEventEditor(latest, catalog, api, community);
                            return Task.CompletedTask;
                        }, false);
                        EventButton(conflict, Localization.T("保留我的填写，使用最新版本重试"), () =>
                        {
                            if (!scope.StillCurrent()) return Task.CompletedTask;
                            // Rebases the draft onto the latest revision and signature, so the next
                            // save diffs against the server's current state while the typed values
                            // stay.
                            scope.current = latest.DeepClone();
                            revision = Json.Int(latest["revision"], 0);
                            savedSignature = EventValuesSignature(latest);
                            // Only for an active event are place, zone, start and location overwritten
                            // from the server. A place with a missing channelId matches places whose
                            // ChannelId is null, and if no place matches, the current selection stays.
                            if (Json.Str(latest["status"], "") == "active")
                            {
                                place.SelectedItem = places.FirstOrDefault(p =>
                                    p.Kind == Json.Str(latest["kind"], "")
                                    && p.ChannelId == (latest["channelId"] == null ? (int?)null : Json.Int(latest["channelId"], 0)))
                                    ?? place.SelectedItem;
                                zone.Text = Json.Str(latest["timeZone"], "");
                                start.Text = ScheduledEventTime.Format(Json.Long(latest["startsAt"], 0L), zone.Text);
                                location.Text = Json.Str(latest["location"], "");
                            }
                            coverUncertain = false;
                            scope.changedRemotely = false;
                            conflict.Children.Clear();
                            scope.RefreshState();
                            state.Text = Localization.T("填写已保留，请检查后再次保存。");
                            // The remote change was just cleared, so only saving and authorization gate
                            // the button here.
                            scope.save.IsEnabled = !saving && scope.authorized;
                            if (cover != null) cover.View.IsEnabled = scope.authorized && !saving;
                            return Task.CompletedTask;
                        }, false);
                    }
                    else
                    {
                        state.Text = "";
                    }
                }
                // Save stays disabled until an unresolved remote change is taken or rebased through
                // the conflict buttons.
                scope.save.IsEnabled = scope.authorized && !saving && !scope.changedRemotely;
                if (cover != null) cover.View.IsEnabled = scope.authorized && !saving;
            }
            catch (Exception ex)
            {
                // Failures from a stale form or a superseded check are ignored. Only the current check
                // revokes authorization.
                if (scope.StillCurrent() && check == scope.accessVersion)
                {
                    scope.authorized = false;
                    scope.save.IsEnabled = false;
                    state.Text = Localization.T("无法核对活动权限：") + EventError(ex);
                }
            }
        }

        // Uploads a drafted cover through the built upload first, then sends create (every field)
        // or update (only the fields that differ from the saved version, with the revision it was
        // loaded from). The request id stays the same while the payload is unchanged, so a retry
        // after an unknown outcome does not create the event twice.
        async Task SaveAsync()
        {
            if (!scope.StillCurrent() || saving || !scope.authorized || scope.changedRemotely) return;
            EventPlace selected = (EventPlace)place.SelectedItem!;
            long startsAt;
            long? endsAt;
            try
            {
                startsAt = Cydario.Core.ScheduledEventTime.Parse(start.Text, zone.Text);
                endsAt = end.Text.Trim().Length == 0 ? null : Cydario.Core.ScheduledEventTime.Parse(end.Text, zone.Text);
            }
            catch (ArgumentException ex) { state.Text = Cydario.Core.Localization.T(ex.Message); return; }
            JsonObject values = new()
            {
                ["title"] = title.Text.Trim(), ["description"] = description.Text.Trim(), ["kind"] = selected.Kind,
                ["channelId"] = selected.ChannelId, ["location"] = selected.Kind == "external" ? location.Text.Trim() : null,
                ["startsAt"] = startsAt, ["endsAt"] = endsAt, ["timeZone"] = zone.Text.Trim()
            };
            JsonObject input = scope.current is null ? new JsonObject { ["communityId"] = community }
                : new JsonObject { ["eventId"] = Json.Int(scope.current["id"]), ["expectedRevision"] = revision };
            foreach (var (field, value) in values)
            {
                // An update sends only the fields that differ from the version it was loaded from.
                if (scope.current is null || !JsonNode.DeepEquals(value, scope.current[field])) { input[field] = value?.DeepClone(); }
            }
            bool coverChanged = cover is { Dirty: true };
            // Nothing differs from the saved version, so there is nothing to send.
            if (EventValuesSignature(values) == savedSignature && !coverChanged)
            {
                await ShowEventDetailAsync(Json.Int(scope.current!["id"]), api, false, community);
                return;
            }
            string payload = input.ToJsonString(null) + (coverChanged ? cover!.Remove ? "|remove" : "|" + cover.Image?.GetHashCode() : "");
            if (payload != lastPayload) { lastPayload = payload; requestId = Guid.NewGuid().ToString("N"); }
            input["requestId"] = requestId;
            saving = true;
            scope.save.IsEnabled = false;
            if (cover is not null) { cover.View.IsEnabled = false; }
            try
            {
                if (coverChanged)
                {
                    input["coverFileId"] = cover!.Remove || cover.Image is null ? null : await UploadEventCoverAsync(cover.Image);
                    if (!isCurrent()) { return; }
                }
                JsonNode saved = await api.Mutate(scope.current is null ? "create" : "update", input);
                if (!isCurrent()) { return; }
                scope.current = saved.DeepClone();
                revision = Json.Int(saved["revision"]);
                savedSignature = EventValuesSignature(saved);
                lastPayload = "";
                // The event is saved; a cover the answer does not show as asked stays unconfirmed,
                // and the access check then offers the server's version or a retry of the draft.
                coverUncertain = coverChanged && (saved["cover"] is null) != (cover!.Remove || cover.Image is null);
                if (coverUncertain)
                {
                    scope.BeginAccessCheck();
                    await CheckAccessAsync();
                    return;
                }
                if (coverChanged) { cover!.Accept(saved["cover"]); }
                Notice(Cydario.Core.Localization.T("活动已保存。"), NoticeKind.Success);
                await ShowEventDetailAsync(Json.Int(saved["id"]), api, false, community);
            }
            catch (Exception ex) when (isCurrent())
            {
                state.Text = EventError(ex);
            }
            finally
            {
                saving = false;
                if (isCurrent())
                {
                    scope.ApplyAccess();
                }
            }
        }
    }
    /// <summary>
    /// The modal host is still the one shown and still holds panel.
    /// </summary>
    private bool ActiveModal(Border? host, FrameworkElement panel) =>
        host is not null && ReferenceEquals(host, _modalHost) && host.IsAncestorOf(panel);
    private void CopyEventLink(int eventId)
    {
        // The link is built from the configured server. The clipboard writer can be replaced, and
        // Clipboard.SetText is the default.
        string link = EventLink.Create(_settings.Server, eventId);
        Action<string> write = _eventLinkClipboardWriter ?? Clipboard.SetText;
        ClipboardText.Copy(link, write);
        Notice(Cydario.Core.Localization.T("活动链接已复制。"), NoticeKind.Success);
    }

    /// <summary>
    /// A link qualifies only when the channel is known, is a TEXT or FORUM channel, and resolves to
    /// a reference name.
    /// </summary>
    private bool CanOpenTextChannelLink(int channelId) => _allChannels.Any(row => Json.Int(row["id"]) == channelId && Json.Str(row["type"], "") is "TEXT" or "FORUM") && MessageChannelReferenceName(channelId) is not null;

    private Task OpenTextChannelLinkAsync(int channelId, Func<bool>? stillCurrent = null) =>
        OpenRecoverableMessageLinkAsync(channelId, null, stillCurrent);
}
