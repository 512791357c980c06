/*
 * Another version of the "账号同步与收件箱" settings page (general, notification and tray options
 * stored on Settings members this version does not have). The built page is
 * RenderCloudSettingsAsync(Panel) in MainWindow.CloudAuditDirectory.cs, which renders the cloud sync settings.
 * Also that version's profile and login pages, which nothing calls (the built ones are in
 * MainWindow.SettingsPages.cs's RenderSettings).
 */

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private async Task RenderCloudSettingsAsync(StackPanel panel)
    {
        // Reload calls this method again with the same panel.
        AddOption(OptionGroup("通用"), "重新加载设置", "从服务器重新读取设置。", Action("重新加载", () => RenderCloudSettingsAsync(panel)));

        var notify = new Choice[] { new(0, "All messages"), new(1, "Only @"), new(2, "Mute") };
        // If the stored mode has no matching choice, SelectedItem starts as null and no change is
        // saved until the user picks one.
        var mode = new ComboBox { ItemsSource = notify, DisplayMemberPath = nameof(Choice.Label), SelectedItem = notify.FirstOrDefault(item => item.Id == (int)_settings.DefaultNotificationMode), Width = 190, Background = Field, Foreground = Text };
        // Every toggle in this panel saves at once; there is no separate save button.
        mode.SelectionChanged += (_, _) => { if (mode.SelectedItem is Choice value) { _settings.DefaultNotificationMode = (MessageNotificationMode)value.Id; _settings.Save(); } };
        AddOption(OptionGroup("通知"), "默认提醒方式", "控制消息通知的默认策略。", mode);

        AddOption(OptionGroup("通用"), "启动动画", "控制启动时是否显示启动动画。", Check(_settings.StartupAnimation, x => { _settings.StartupAnimation = x; _settings.Save(); }));

        AddOption(OptionGroup("通用"), "启动时加入最近服务器", "启动时自动加入最近访问服务器。", Check(_settings.JoinLastCommunityOnStartup, x => { _settings.JoinLastCommunityOnStartup = x; _settings.Save(); }));

        AddOption(OptionGroup("通用"), "版本更新方式", "控制版本更新的默认行为。", Action("检查版本更新", () => CheckForUpdatesAsync(true)));

        AddOption(OptionGroup("通用"), "安装更新", "安装已下载完成的新版本。", Action("立即安装", () =>
        {
            // Reuses the title-bar update handler; the RoutedEventArgs is a fresh, empty one.
            UpdateReady_Click(this, new RoutedEventArgs());
            return Task.CompletedTask;
        }));

        AddOption(OptionGroup("通知"), "任务栏未读数", "在任务栏显示未读消息数量。", Check(_settings.TaskbarUnread, x =>
        {
            _settings.TaskbarUnread = x;
            _settings.Save();

            // The taskbar badge is redrawn right away so switching the option shows without
            // waiting for a new message.
            UpdateTaskbarBadge();
        }));

        AddOption(OptionGroup("通知"), "应用掉线时弹窗提示", "检测到应用掉线时弹窗提示。", Check(_settings.NotifyOnDisconnect, x =>
        {
            _settings.NotifyOnDisconnect = x;

            _settings.Save();
        }));

        AddOption(OptionGroup("通用"), "关闭窗口后驻留托盘", "关闭窗口时将应用驻留在系统托盘。", Check(_settings.MinimizeToTrayOnClose, x =>
        {
            _settings.MinimizeToTrayOnClose = x;

            _settings.Save();
        }));

        AddOption(OptionGroup("通用"), "打开窗口时驻留托盘", "启动时将窗口驻留在系统托盘。", Check(_settings.MinimizeToTrayOnOpen, x =>
        {
            _settings.MinimizeToTrayOnOpen = x;

            _settings.Save();
        }));

        AddOption(
        OptionGroup("聊天"),
        "消息折叠操作",
        "在消息末尾显示折叠按钮。",
        Check(
            _settings.MessageCollapseTooltip,
            x =>
            {
                _settings.MessageCollapseTooltip = x;

                _settings.Save();
            }));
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
