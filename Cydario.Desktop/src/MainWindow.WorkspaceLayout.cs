/*
 * Sets up and maintains the main window's workspace layout: grouped channel and member lists,
 * sidebar width, appearance settings, a side drawer and the settings overlay. InitializeWorkspace
 * runs once for setup and calls ApplyAppearance, which ToggleMembers_Click calls again after
 * flipping the saved member setting. OpenDrawer and CloseDrawer share a generation counter, so a
 * deferred focus step from an earlier opening does nothing once the drawer has been reopened or
 * closed. UpdateDrawerLayout turns the drawer into a full-width overlay in narrow hosts and stops
 * clicks reaching the panels beneath it.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cydario.Core;
using Cydario.Core.Media;
using static Cydario.Core.Localization;
using WinForms = System.Windows.Forms;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private void InitializeWorkspace()
    {
        CollectionViewSource.GetDefaultView(_vm.Channels).GroupDescriptions.Add(new PropertyGroupDescription(nameof(ChannelItem.CategoryName)));
        CollectionViewSource.GetDefaultView(_vm.Members).GroupDescriptions.Add(new PropertyGroupDescription(nameof(MemberItem.Group)));
        // The saved width is held to 200–400 before use, so a stored 150 opens as 200.
        SidebarColumn.Width = new GridLength(Math.Clamp(_settings.SidebarWidth, 200, 400));
        ApplyAppearance();
        DataObject.AddPastingHandler(Composer, Composer_Pasting);
        InitializeAttachmentPaste();
        InitializeMentions();
    }

    private void ApplyAppearance()
    {
        MediaStore.ReduceMotion = _settings.ReduceMotion;
        UiMotion.ReduceMotion = _settings.ReduceMotion;
        ServerBanner.Visibility = _settings.ShowArtwork ? Visibility.Visible : Visibility.Collapsed;
        // The member rail is removed both on the home page and when the setting is off; its width,
        // limits, panel and resize handle are set together.
        ApplyMemberRail(MemberRailPreference);
        Resources["MessageFontSize"] = _settings.TextSize;
        Composer.FontSize = _settings.TextSize;
        MessageList.FontSize = _settings.TextSize;
        // The hint names whichever key combination actually sends, following the EnterSends
        // setting.
        _vm.ComposerHint = _settings.EnterSends ? T("Enter 发送 · Shift + Enter 换行") : T("Ctrl + Enter 发送 · Enter 换行");
        // The home page is rebuilt only while it is showing, so it picks up the new settings.
        if (HomePanel.Visibility == Visibility.Visible) RenderHome();
    }

    private StackPanel OpenDrawer(string title, string mode = "details")
    {
        // Each opening bumps the generation, which invalidates any pending focus callback from an
        // earlier opening.
        _drawerGeneration++;
        _drawerMode = mode;
        // A thread id is kept only while the drawer is in thread mode.
        if (mode != "thread") _threadId = 0;
        ThreadManagementButton.Visibility = mode == "thread" ? Visibility.Visible : Visibility.Collapsed;
        DrawerTitle.Text = title;
        DrawerPanel.Visibility = Visibility.Visible;
        UiMotion.Reveal(DrawerPanel);
        UpdateDrawerLayout();
        KeyboardNavigation.SetTabNavigation(DrawerPanel, KeyboardNavigationMode.Cycle);
        var body = new StackPanel { Margin = new Thickness(20) };
        DrawerContent.Content = UiKit.Scroll(body);
        var generation = _drawerGeneration;
        Dispatcher.BeginInvoke(() =>
        {
            // Skips the focus step if the drawer was reopened or closed in the meantime, or is not
            // visible.
            if (generation != _drawerGeneration || !DrawerPanel.IsVisible) return;
            var control = SettingsDescendants(body).OfType<Control>()
                .FirstOrDefault(c => (c is TextBox or ComboBox) && c.IsEnabled && c.IsVisible);
            // Focus goes to the first enabled, visible TextBox or ComboBox in the body; otherwise
            // the panel itself, which needs Focusable for that to work.
            DrawerPanel.Focusable = true;
            if (control is not null) control.Focus(); else DrawerPanel.Focus();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
        return body;
    }

    private void CloseDrawer_Click(object sender, RoutedEventArgs e) => CloseDrawer();
    private void CloseDrawer()
    {
        // Bumping the generation cancels any pending focus step from OpenDrawer.
        _drawerGeneration++;
        _threadId = 0;
        _drawerMode = "";
        DrawerColumn.Width = new GridLength(0);
        DrawerPanel.Visibility = Visibility.Collapsed;
        DrawerContent.Content = null;
        ChannelContent.IsHitTestVisible = true;
        HomePanel.IsHitTestVisible = true;
        FriendsPanel.IsHitTestVisible = true;
    }

    private void UpdateDrawerLayout()
    {
        if (DrawerPanel.Visibility != Visibility.Visible) return;
        var width = ((Grid)DrawerPanel.Parent).ActualWidth;
        var narrow = width < 760;
        // Below 760 the drawer gets no column of its own and covers both columns; otherwise it
        // takes 48% of the width within 330–450, e.g. 900 gives 432 and 1000 gives 450.
        DrawerColumn.Width = new GridLength(narrow ? 0 : Math.Clamp(width * 0.48, 330, 450));
        Grid.SetColumn(DrawerPanel, narrow ? 0 : 1);
        Grid.SetColumnSpan(DrawerPanel, narrow ? 2 : 1);
        Panel.SetZIndex(DrawerPanel, 5);
        // In narrow mode the panels under the overlay stop taking hits; CloseDrawer turns them
        // back on.
        ChannelContent.IsHitTestVisible = HomePanel.IsHitTestVisible = FriendsPanel.IsHitTestVisible = !narrow;
    }

    private async void CloseSettings_Click(object sender, RoutedEventArgs e)
    {
        // Leaving is refused when MayLeaveSettings returns false, and the microphone check is
        // stopped before the asynchronous exit.
        if (!MayLeaveSettings()) return;
        StopMicrophoneCheck();
        await Safe(async () =>
        {
            await ExitInspectionAsync();
            SettingsOverlay.Visibility = Visibility.Collapsed;
            RestorePreviousFocus(_settingsPreviousFocus);
            _settingsPreviousFocus = null;
        }, false);
    }

    private StackPanel BeginSettingsPage(string page)
    {
        StopMicrophoneCheck();
        // Tracking, anchors and body are reset so that nothing from the previous page carries
        // over; the returned section is the first one for the caller to fill.
        ResetSettingsTracking();
        StyleSettingsNavigation(page);
        _settingsAnchors.Clear();
        SettingsBody.Children.Clear();
        SettingsScroll.ScrollToTop();
        UiMotion.Reveal(SettingsBody);
        return AddSettingsSection();
    }

    private void SidebarResized(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // The width is saved only after a drag completes, and is marked as set by the user.
        _settings.SidebarWidth = SidebarColumn.ActualWidth;
        _settings.SidebarWidthCustomized = true;
        _settings.Save();
    }
    private async void ToggleMembers_Click(object sender, RoutedEventArgs e)
    {
        if (GroupConversation(_channelId) != null) await Safe(() => ShowGroupMembersAsync(_channelId), false);
        // A watch presentation keeps its own rail choice, and windows narrower than 1200 follow
        // _narrowMembers (MemberRailPreference) rather than the saved ShowMembers setting.
        else if (ToggleWatchMemberRail()) return;
        else if ((ActualWidth > 0 ? ActualWidth : Width) < 1200) { _narrowMembers = !_narrowMembers; ApplyMemberRail(MemberRailPreference); }
        else { _settings.ShowMembers = !_settings.ShowMembers; ApplyAppearance(); _settings.Save(); }
    }
    private void Home_Click(object sender, RoutedEventArgs e) => RenderHome();
}
