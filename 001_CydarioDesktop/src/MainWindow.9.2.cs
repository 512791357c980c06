using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Cydario.Core;
using System.Runtime.InteropServices;
using System.Windows.Shell;
using static Cydario.Core.Json;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private async Task MarkCommunityReadAsync(CommunityItem community)
    {
        // Collects only this community's non-DM channels; the ids are copied into an array first
        // so the loop does not depend on _allChannels while awaiting.
        var ids = _allChannels.Where(c => !Json.Bool(c["isDm"]) && Json.Int(c["communityId"]) == community.Id).Select(c => Json.Int(c["id"])).ToArray();
        foreach (var id in ids)
        {
            // Channels are marked one request at a time. If a request throws, the channels already
            // done stay cleared locally and the rest stay unread.
            await _server.MutateAsync("channels.markAsRead", new { channelId = id });
            // Unread is set to 0 instead of removing the key; mentions are removed because a
            // channel without an entry counts as having none.
            _unread[id] = 0;
            _mentions.Remove(id);
            var item = _vm.Channels.FirstOrDefault(c => c.Id == id);
            if (item != null) item.Unread = "";
        }
        // Badges are refreshed once after the loop, not once per channel.
        RefreshNavigationBadges();
    }

    private async Task SavePlatformSettingsAsync(TextBox name, TextBox description, Dictionary<string, CheckBox> flags)
    {
        // Only the name is trimmed; the description is sent exactly as typed.
        var settings = new JsonObject { ["name"] = name.Text.Trim(), ["description"] = description.Text };
        // Every checkbox is written under its dictionary key, and an indeterminate (null) state is
        // saved as false.
        foreach (var flag in flags) settings[flag.Key] = flag.Value.IsChecked.GetValueOrDefault();
        await _server.MutateAsync("others.updateSettings", settings);
        Notice(Localization.T("平台设置已保存。"));
    }

    private async Task OpenInspectedCommunitySettingsAsync()
    {
        // Inspection is left before the structure reload so the community list reflects the user's
        // own membership.
        await ExitInspectionAsync();
        await RefreshStructureAsync();
        ShowCommunitySettings("概览");
    }

    private async Task JoinInspectedCommunityAsync(int communityId)
    {
        // Joining happens after inspection is left. The reload that follows is needed so the newly
        // joined community is in _vm.Communities before it is selected.
        await ExitInspectionAsync();
        await _server.MutateAsync("communities.joinAsAdmin", new { communityId });
        await RefreshStructureAsync();
        SettingsOverlay.Visibility = Visibility.Collapsed;
        // If the community is still missing after the reload, FirstOrDefault gives null and the
        // selection is cleared.
        CommunityList.SelectedItem = _vm.Communities.FirstOrDefault(c => c.Id == communityId);
    }

    private async Task RenderProfileSettingsAsync(StackPanel panel)
    {
        // Profile fields are read from the cached self record; a missing field becomes an empty
        // string, and the colour defaults to #34D1BF.
        var user = UpdateSelfCache();
        var preview = Avatar(user, 82, _ownId);
        var banner = Banner(user, 92, _ownId);
        var name = FieldBox(user["name"]?.ToString() ?? "");
        var bio = new TextBox { Text = user["bio"]?.ToString() ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Background = Field, Foreground = Text, BorderBrush = Line, Height = 112, VerticalContentAlignment = VerticalAlignment.Top, AcceptsTab = true };
        var color = FieldBox(user["profileColor"]?.ToString() ?? "#34D1BF");
        var media = new Grid { Height = 122, Margin = new Thickness(0, 0, 0, 14) };
        var tint = new Border { CornerRadius = new CornerRadius(13), ClipToBounds = true, Background = Color(user["profileColor"]?.ToString(), Color(user["avatarColor"]?.ToString(), Accent)), MaxWidth = 520, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Child = banner };
        media.Children.Add(tint);
        var avatarRing = new Border { Width = 92, Height = 92, Background = Color(user["profileColor"]?.ToString(), Color(user["avatarColor"]?.ToString(), Accent)), BorderBrush = Back, BorderThickness = new Thickness(7), CornerRadius = new CornerRadius(23), ClipToBounds = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(20, 0, 0, -18), Child = preview };
        media.Children.Add(avatarRing);
        panel.Children.Add(media);
        // Username and status are shown read-only and are not part of the save request.
        Add("用户名", FieldBox(user["username"]?.ToString() ?? "", false));
        Add("显示名", name);
        Add("状态", FieldBox(user["status"]?.ToString() ?? "", false));
        Add("个人简介", bio);
        Add("强调色", color);

        void Add(string title, FrameworkElement control)
        {
            panel.Children.Add(new TextBlock { Text = Localization.T(title), Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(control);
            panel.Children.Add(new Border { Height = 11 });
        }
        var actions = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        actions.Children.Add(Action("选择头像图片", async () =>
        {
            // A null image means nothing was changed, so the preview keeps its current picture.
            var image = await ChangeProfileImage("users.changeAvatar");
            if (image != null) preview.Source = image;
        }));
        actions.Children.Add(Action("移除头像", async () =>
        {
            // An empty payload to the same endpoint removes the image. File and Source are both
            // cleared so the preview falls back to its placeholder.
            await _server.MutateAsync("users.changeAvatar", new { });
            preview.File = null; preview.Source = null;
        }));
        actions.Children.Add(Action("选择背景图片", async () =>
        {
            var image = await ChangeProfileImage("users.changeBanner");
            if (image != null) banner.Source = image;
        }));
        actions.Children.Add(Action("移除背景", async () =>
        {
            await _server.MutateAsync("users.changeBanner", new { });
            banner.File = null; banner.Source = null;
        }));
        panel.Children.Add(actions);
        panel.Children.Add(Action("保存资料", async () =>
        {
            await _server.MutateAsync("users.update", new
            {
                name = name.Text.Trim(),
                bio = bio.Text,
                profileColor = color.Text.Trim()
            });

            // After the server accepts the update, the local user cache is patched with the same
            // trimmed values, so other views show them without a refetch.
            if (_users.TryGetValue(_ownId, out var u))
            {
                u["name"] = name.Text.Trim();
                u["bio"] = bio.Text;
                u["profileColor"] = color.Text.Trim();
            }

            Notice(Localization.T("个人资料已保存。"));
        }));
    }

    private async Task RenderLoginSettingsAsync(StackPanel panel)
    {
        var old = new PasswordBox { Background = Field, Foreground = Text, BorderBrush = Line, Padding = new Thickness(8, 6, 8, 6) };
        var password = new PasswordBox { Background = Field, Foreground = Text, BorderBrush = Line, Padding = new Thickness(8, 6, 8, 6) };
        var confirm = new PasswordBox { Background = Field, Foreground = Text, BorderBrush = Line, Padding = new Thickness(8, 6, 8, 6) };
        var remember = Check(_settings.RememberLogin);
        panel.Children.Add(new TextBlock { Text = Localization.T("记住登录"), Foreground = Text, Margin = new Thickness(0, 0, 0, 10) });
        panel.Children.Add(remember);
        panel.Children.Add(new TextBlock { Text = Localization.T("当前密码"), Foreground = Muted, Margin = new Thickness(0, 16, 0, 6) }); panel.Children.Add(old);
        panel.Children.Add(new TextBlock { Text = Localization.T("新密码"), Foreground = Muted, Margin = new Thickness(0, 12, 0, 6) }); panel.Children.Add(password);
        panel.Children.Add(new TextBlock { Text = Localization.T("确认新密码"), Foreground = Muted, Margin = new Thickness(0, 12, 0, 6) }); panel.Children.Add(confirm);
        panel.Children.Add(Action("修改密码", async () =>
        {
            // Checked before any server call: a new password under 4 characters, or one that
            // differs from the confirmation, throws and nothing is sent.
            if (password.Password.Length < 4 || password.Password != confirm.Password)
                throw new ArgumentException(Localization.T("新密码至少 4 位，两次输入需一致。"));
            await _server.MutateAsync("users.updatePassword", new { oldPassword = old.Password, newPassword = password.Password, confirmPassword = confirm.Password });
            old.Clear();
            password.Clear();
            confirm.Clear();
            // The session is ended right after the server accepts the change, so the next login
            // has to use the new password; the message is set after logout so it shows on the
            // login screen.
            await LogoutAsync();
            LoginError.Text = Localization.T("密码已更新，请使用新密码登录。");
        }));
        panel.Children.Add(Action("保存登录设置", () =>
        {
            _settings.RememberLogin = remember.IsChecked.GetValueOrDefault();
            // The stored token follows the checkbox: it is kept only when login memory is on, and
            // cleared with null when it is off.
            _settings.SetToken(_settings.RememberLogin ? _token : null); _settings.Save(); Notice(Localization.T("登录设置已保存。"));
            return Task.CompletedTask;
        }));
        var signout = new Button { Content = Localization.T("退出登录"), Margin = new Thickness(0, 22, 0, 0) }; signout.Click += async (_, _) => await LogoutAsync();
        panel.Children.Add(signout);
    }
}
