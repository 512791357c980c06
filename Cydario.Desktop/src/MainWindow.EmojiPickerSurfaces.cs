/*
 * Drives the custom-emoji management page, the emoji picker popup and the stack of floating
 * surfaces drawn over the workspace. The management page fetches the emoji list and stores a copy
 * in the bootstrap data, which the picker later reads for its server emoji. The page rebuilds
 * itself after every upload, rename or delete. The picker records the channel, account, connection
 * and editor in shared fields when it opens, and a click acts only while those still match the
 * live state. Every raise, removal or dialog change of a floating surface ends in
 * ReconcileFixedSurfaceStack, which enables only the topmost surface, puts the scrim under it and
 * disables the workspace until the stack is empty.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Net.WebSockets;
using System.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using HtmlAgilityPack;
using Cydario.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System.Drawing;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens a new picker after closing any open one. The target message, channel, account,
    /// connection, react callback and editor are stored in fields that EmojiOption_Click later
    /// compares with the live values.
    /// </summary>
    void ShowEmojiPicker(int? messageId = null, Func<int, string, Task>? react = null,
        TextBox? editor = null, FrameworkElement? anchor = null, Func<bool>? canInsert = null)
    {
        if (_emojiPopup is not null) _emojiPopup.IsOpen = false;
        _emojiTargetMessage = messageId;
        _emojiChannel = _channelId;
        _emojiAccount = _ownId;
        _emojiConnection = _server;
        _emojiReact = react;
        _emojiBusy = false;
        // A null editor means insertion goes into the main Composer.
        _emojiEditor = editor ?? Composer;
        _emojiCanInsert = canInsert;
        var panel = new StackPanel { Margin = new(14) };
        // Opens above the given anchor, or above the send button, and closes on an outside click
        // because StaysOpen is false.
        var popup = new Popup
        {
            PlacementTarget = anchor ?? SendButton, Placement = PlacementMode.Top,
            HorizontalOffset = -350, VerticalOffset = -10, StaysOpen = false,
            AllowsTransparency = true, Child = new Border
            {
                Width = 392, Background = UiKit.Brush("#232428"), BorderBrush = UiKit.Brush("#17181C"),
                BorderThickness = new(1), CornerRadius = new(10), Child = panel
            }
        };
        _emojiPopup = popup;
        panel.Children.Add(UiKit.Text(messageId is null ? Localization.T("表情") : Localization.T("表情回应"), 17, "#F2F3F5", true));
        var search = new TextBox { MinHeight = 36, Padding = new(8), Margin = new(0, 12, 0, 8),
            ToolTip = Localization.T("搜索表情，支持中文和英文") }; panel.Children.Add(search);
        AutomationProperties.SetName(search, Localization.T("搜索表情"));
        // The list starts with "recent" and "server", followed by each distinct native emoji group
        // once.
        var categories = new[] { Localization.T("最近使用"), Localization.T("服务器表情") }
            .Concat(NativeEmoji.All.Select(e => e.DisplayGroup).Distinct()).ToArray();
        // Index 0 (recent) is selected when there are recent emoji; otherwise index 2, the first
        // native group.
        var category = new ComboBox { ItemsSource = categories, SelectedIndex = _settings.RecentEmojis.Count > 0 ? 0 : 2, MinHeight = 32, Margin = new(0, 0, 0, 8) }; panel.Children.Add(category);
        var rows = new ListBox { Height = 276, ItemTemplate = (DataTemplate)FindResource("EmojiRowTemplate"),
            Padding = new(0), BorderThickness = new(0) };
        // Based on the default ListBoxItem style, with padding and margin cleared so rows sit edge
        // to edge.
        var rowStyle = new Style(typeof(ListBoxItem), (Style)FindResource(typeof(ListBoxItem)));
        rowStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
        rowStyle.Setters.Add(new Setter(MarginProperty, new Thickness(0)));
        rows.ItemContainerStyle = rowStyle; panel.Children.Add(rows);
        var status = UiKit.Text("", 11, "#949BA4"); status.Margin = new(0, 10, 0, 0); panel.Children.Add(status);
        // Server emoji come from the cached bootstrap list; null entries are skipped, and with no
        // cache the list is empty.
        var custom = (_bootstrap?["emojis"] as JsonArray ?? new JsonArray()).Where(e => e is not null)
            .Select(e => new EmojiOption(Json.Str(e!["name"]), Json.Str(e!["name"]), true)).ToArray();
        // Rebuilds every row from the search text, category, server emoji and recent emoji each
        // time one of them changes.
        var picker = new EmojiPickerScope { search = search, category = category, custom = custom, owner = this, rows = rows, status = status, popup = popup };
        void ShowOptions() => picker.Refresh();
        search.TextChanged += (_, __) => ShowOptions(); category.SelectionChanged += (_, __) => ShowOptions();
        panel.PreviewKeyDown += (_, e) => { if (e.Key is Key.Escape or Key.Enter) { e.Handled = true; popup.IsOpen = false; } };
        // Clears the field only if it still points at this popup, so an older popup that closes
        // late does not erase a newer one.
        popup.Closed += (_, __) => { if (ReferenceEquals(_emojiPopup, popup)) _emojiPopup = null; };
        // Search gets focus once the popup is shown, and the rows are filled before opening.
        popup.Opened += (_, __) => search.Focus(); ShowOptions();
        popup.IsOpen = true;
    }
    /// <summary>
    /// Decides before closing whether focus should go back to the editor. A missing canInsert
    /// counts as allowed, and a hidden editor is not focused.
    /// </summary>
    void DismissEmojiPicker()
    {
        var editor = _emojiEditor;
        var returnToEditor = (_emojiCanInsert?.Invoke() ?? true) && editor?.IsVisible == true;
        if (_emojiPopup is not null) _emojiPopup.IsOpen = false;
        if (returnToEditor) editor?.Focus();
    }
    async void EmojiOption_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not EmojiOption option) return;
        // The clicked element must sit inside the current popup's body, so a stale row from a
        // replaced popup is ignored.
        if (_emojiPopup is not { Child: FrameworkElement popupBody } popup ||
            !VisualDescendants(popupBody).Contains(sender))
            return;
        // Takes a snapshot of the picker state before any await, so later changes to the fields
        // cannot affect this click.
        var connection = _emojiConnection; var account = _emojiAccount; var channel = _emojiChannel;
        var react = _emojiReact; var message = _emojiTargetMessage; var editor = _emojiEditor;
        var canInsert = _emojiCanInsert; if (_emojiBusy) return;
        // Closes without acting if the connection, account or (for inserts) channel changed. It
        // does the same if the editor is hidden, is neither Composer nor the message being edited,
        // is disabled for an insert, or canInsert refuses.
        if (!popup.IsOpen || connection is null || !ReferenceEquals(connection, _server)
            || account != _ownId || (message is null && channel != _channelId) || editor is null || !editor.IsVisible
            || (editor != Composer && !ReferenceEquals(editor, _editingMessageEditor))
            || (message is null && !editor.IsEnabled) || (canInsert is not null && !canInsert()))
        { popup.IsOpen = false; return; }
        // Busy flag plus disabled body block a second click while this one awaits.
        _emojiBusy = true;
        popupBody.IsEnabled = false;
        try
        {
            // The pick toggles a reaction on the target message or goes into the editor; the
            // insert scope also records it as recent and closes the popup while still current.
            var pick = new EmojiInsertScope { popup = popup, owner = this, account = account, connection = connection, channel = channel,
                canInsert = canInsert, message = message, react = react, option = option, editor = editor };
            await Safe(pick.CommitAsync, false);
        }
        finally
        {
            popupBody.IsEnabled = true;
            // Busy is only reset if this popup is still current; a newer picker already reset it
            // when it opened.
            if (ReferenceEquals(popup, _emojiPopup)) _emojiBusy = false;
        }
    }
    /// <summary>
    /// Walks up the window owner chain and returns the first MainWindow, or null if there is none.
    /// </summary>
    internal static MainWindow? FindWorkspaceOwner(DependencyObject element)
    {
        for (var owner = Window.GetWindow(element); owner is not null; owner = owner.Owner)
            if (owner is MainWindow main) return main;
        return null;
    }
    /// <summary>
    /// The visible surface with the highest ZIndex; null when none are visible.
    /// </summary>
    internal FixedSurface? TopFixedSurface => FixedSurfaces.Where(s => s.Visibility == Visibility.Visible)
        .OrderByDescending(Panel.GetZIndex).FirstOrDefault();
    internal IEnumerable<FixedSurface> FixedSurfaces => _fixedSurfaceLayer.Children.OfType<FixedSurface>();

    internal FixedSurface CreateFloatingSurface(string title, FrameworkElement content, double width, double height,
        Action close, double minWidth = 360) => new(this, title, content, width, height, close);
    /// <summary>
    /// Puts the surface layer into row 1 of the root grid at ZIndex 300, with the scrim as its
    /// first child, and registers the settings, drawer and media surfaces with their default and
    /// minimum sizes.
    /// </summary>
    void InitializeFloatingSurfaces()
    {
        var root = (Grid)((Border)Content).Child;
        Grid.SetRow(_fixedSurfaceLayer, 1);
        Panel.SetZIndex(_fixedSurfaceLayer, 300);
        root.Children.Add(_fixedSurfaceLayer); _fixedSurfaceLayer.Children.Add(_fixedSurfaceScrim);
        _fixedSurfaceLayer.SizeChanged += (_, _) => ConstrainFixedSurfaces();
        // Strips the settings frame's own margin, size caps, border and corners, because the
        // surface it is hosted in draws the frame.
        SettingsFrame.Margin = new(0); SettingsFrame.MaxWidth = SettingsFrame.MaxHeight = double.PositiveInfinity;
        SettingsFrame.BorderThickness = new(0); SettingsFrame.CornerRadius = new(0);
        SettingsOverlay.Background = null;
        RegisterFloatingSurface(SettingsOverlay, () => Localization.T("设置"), 1040, 780,
            () => CloseSettings_Click(this, new()), 700);
        RegisterFloatingSurface(DrawerPanel, () => DrawerTitle.Text, 520, 760, CloseDrawer, 360);
        RegisterFloatingSurface(MediaLightbox, () => Localization.T("媒体预览"), 1000, 720,
            () => _closeMedia?.Invoke(), 420);
        _fixedSurfaceLayer.Visibility = Workspace.Visibility == Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
        // The layer follows workspace visibility, and hiding the workspace force-closes any open
        // fixed dialog.
        Workspace.IsVisibleChanged += (_, _) =>
        {
            _fixedSurfaceLayer.Visibility = Workspace.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            if (!Workspace.IsVisible) _fixedDialog?.ForceClose();
        };
        Closing += (_, _) => _fixedDialog?.ForceClose();
    }
    internal void AttachFixedSurface(FixedSurface surface)
    {
        // Only adds the surface if it has no parent, so calling this again just re-constrains and
        // raises it.
        if (surface.Parent is null) _fixedSurfaceLayer.Children.Add(surface);
        ConstrainFixedSurfaces(); RaiseFixedSurface(surface);
    }
    internal void RaiseFixedSurface(FixedSurface surface)
    {
        var current = _fixedDialog;
        // While another visible dialog is open, no other surface may go above it; the stack is
        // only reconciled.
        if (current?.Visibility == Visibility.Visible && !ReferenceEquals(surface, current))
        {
            ReconcileFixedSurfaceStack();
            return;
        }
        _fixedSurfaceOrder += 2;
        Panel.SetZIndex(surface, _fixedSurfaceOrder);
        ReconcileFixedSurfaceStack();
    }
    internal void RemoveFixedSurface(FixedSurface surface)
    {
        _fixedSurfaceLayer.Children.Remove(surface);
        ReconcileFixedSurfaceStack();
    }

    internal bool IsModalSurface(FixedSurface surface) => ReferenceEquals(surface, _modalWindow);
    internal bool BeginFixedDialog(FixedSurface dialog)
    {
        // Allows only one fixed dialog at a time; returns false while another is active.
        if (_fixedDialog is not null) return false;
        _fixedDialog = dialog; return true;
    }
    internal void EndFixedDialog(FixedSurface dialog)
    {
        if (ReferenceEquals(_fixedDialog, dialog)) _fixedDialog = null;
        ReconcileFixedSurfaceStack();
    }
    internal void ReconcileFixedSurfaceStack()
    {
        // The previous top is compared so that focus only moves when the top surface actually
        // changes.
        var top = TopFixedSurface; var focusChanged = !ReferenceEquals(top, _lastTopFixedSurface);
        _lastTopFixedSurface = top;
        _fixedSurfaceLayer.Visibility = top is not null || Workspace.Visibility == Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
        // The first time the stack becomes non-empty, the workspace's enabled state and the header
        // buttons' states are saved, to be restored when it empties.
        if (top is not null && !_fixedStackActive)
        {
            _workspaceEnabledBeforeFixed = Workspace.IsEnabled; _fixedStackActive = true;
            foreach (var header in new UIElement[] { GlobalInbox, HistoryBack, HistoryForward })
            {
                _fixedHeaderState.Add((header, header.IsEnabled)); header.IsEnabled = false;
            }
        }
        // Only the top surface is enabled and hit-testable; surfaces below it are inert.
        foreach (var surface in FixedSurfaces)
        {
            var owner = ReferenceEquals(surface, top);
            surface.IsEnabled = owner;
            surface.IsHitTestVisible = owner;
        }
        _fixedSurfaceScrim.Visibility = top is null ? Visibility.Collapsed : Visibility.Visible;
        if (top is not null)
        {
            Workspace.IsEnabled = false;
            Panel.SetZIndex(_fixedSurfaceScrim, Panel.GetZIndex(top) - 1);
            // Focus is deferred to Input priority and re-checked, because the stack or window
            // activation may change before it runs.
            if (focusChanged && !top.IsKeyboardFocusWithin)
                Dispatcher.BeginInvoke(() =>
                {
                    if (IsActive && top.IsVisible && top.IsEnabled && ReferenceEquals(TopFixedSurface, top)
                        && !top.IsKeyboardFocusWithin) top.Focus();
                }, DispatcherPriority.Input);
        }
        else if (_fixedStackActive)
        {
            Workspace.IsEnabled = _workspaceEnabledBeforeFixed;
            foreach (var state in _fixedHeaderState) state.Item1.IsEnabled = state.Item2;
            _fixedHeaderState.Clear(); _fixedStackActive = false;
        }
    }
    void ConstrainFixedSurfaces()
    {
        // Leaves a 16-pixel margin on each side with a floor of 100: an 800-wide layer gives 768,
        // a 120-wide layer gives 100.
        var maximumWidth = Math.Max(100, _fixedSurfaceLayer.ActualWidth - 32);
        var maximumHeight = Math.Max(100, _fixedSurfaceLayer.ActualHeight - 32);
        foreach (var surface in FixedSurfaces)
        {
            var element = (FrameworkElement)surface;
            // Clearing the minimums lets a surface shrink below its registered minimum when the
            // layer is small.
            element.MinWidth = 0; element.MinHeight = 0;
            element.MaxWidth = maximumWidth; element.MaxHeight = maximumHeight;
        }
    }
    /// <summary>
    /// Tears down everything tied to the session: pending intents, inspection state, the fixed
    /// dialog, modal, media, quick switcher, settings, drawer and popout.
    /// </summary>
    void DismissSessionSurfaces()
    {
        RefreshSpoilerDisplays(true); CancelNativeEventIntent(); CancelNativeLinkIntent(true);
        _nativeEventSessionReady = false;
        _inspectionActive = false;
        _inspectionScope = null; _activeInspectionApi = null;
        _fixedDialog?.ForceClose();
        _modalBusy = false; _confirmationSurface.Value = null;
        CloseMemberCard(false); CloseModal(); _closeMedia?.Invoke(); _cancelQuickSwitcher?.Invoke(); _quickSwitchWindow?.Close();
        SettingsOverlay.Visibility = Visibility.Collapsed; CloseDrawer(); _popout?.Close();
        // A snapshot is taken because ForceClose may change the layer's children; surfaces in
        // _floatingSurfaces are left open.
        foreach (var surface in FixedSurfaces.Where(s => !_floatingSurfaces.ContainsValue(s)).ToArray()) surface.ForceClose();
    }

    void VideoShowParticipants_Changed(object sender, RoutedEventArgs e)
    {
        // Returns while FocusMembersToggle is still null, so the change event does nothing until
        // the named elements exist.
        if (FocusMembersToggle is null) return;
        UpdateFocusFilmstrip();
    }
    void FocusMembersScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Turns the vertical wheel into horizontal scrolling only when the strip overflows and
        // wheel scrolling is allowed; a positive delta of 120 moves 120 pixels left. Otherwise the
        // event is left unhandled.
        if (FocusMembersScroll.ScrollableWidth > 0 && SmoothScroll.CanWheel)
        {
            FocusMembersScroll.ScrollToHorizontalOffset(FocusMembersScroll.HorizontalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
