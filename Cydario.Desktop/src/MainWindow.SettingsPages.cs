/*
 * Builds one settings page from its localized title: it records the page, obtains a fresh panel,
 * sets the heading, then fills the panel with the controls for that page. Most pages read their
 * current values once, when the page is built, and write them back only when the page's save
 * button is pressed, either to the server through `_server.MutateAsync` or to the local
 * `_settings` object followed by `Save()`. Pages are chosen by comparing against `Localization.T`
 * results, so the caller must pass a string translated in the current language. After any page
 * except the unknown-page error is built, form tracking and anchor rendering run over the finished
 * panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Cydario.Core;
using Cydario.RemoteControl;
using Cydario.RemoteControl.Integration;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private void RenderSettings(string page)
    {
        // The page is stored before anything is built, so `_settingsPage` already names the new
        // page while its controls are being created.
        _settingsPage = page;
        var panel = BeginSettingsPage(page);
        // The About page shows a separate heading instead of its own title; every other page uses
        // the title it was given.
        SettingsHeading.Text = page == Localization.T("关于 Cydario")
            ? Localization.T("桌面客户端")
            : page;
        switch (page)
        {
            case var value when value == Localization.T("账号同步与收件箱"):
                // The account sync page is built by an async renderer wrapped in `Safe`, unlike
                // the other pages, which are built synchronously in this method.
                Safe(() => RenderCloudSettingsAsync(panel));
                break;
            case var value when value == Localization.T("个人资料"):
                // `me` is null when the own user is not in the `_users` cache, so every later read
                // of its fields checks for null or uses `?[]`.
                var me = _users.GetValueOrDefault(_ownId);
                UiKit.Heading(panel, Localization.T("个人资料"), Localization.T("让朋友们看到熟悉的你。资料会同步到所有客户端。"));
                var (profileLeft, profileRight) = SettingsColumns(panel);
                UiKit.Label(profileLeft, Localization.T("头像")); UiKit.Label(profileRight, Localization.T("个人资料横幅"));
                var preview = new RemoteImage { OwnerId=_ownId, File=me?["avatar"], Width=96, Height=96, Stretch=Stretch.UniformToFill };
                // The avatar layers a coloured circle with the user's initial under the remote
                // image, and the whole grid is clipped to a circle of radius 48 centred at (48,48)
                // to match the 96×96 size.
                var avatar = new Grid { Width=96, Height=96, HorizontalAlignment=HorizontalAlignment.Left, Clip=new EllipseGeometry(new Point(48,48), 48, 48) };
                avatar.Children.Add(new Border { Background=UiKit.Brush(MainModel.UserColor(_ownId)), CornerRadius=new CornerRadius(48), Child=new TextBlock { Text=MainModel.Initial(UserName(_ownId)), Foreground=Brushes.White, FontSize=34, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center } });
                avatar.Children.Add(preview); profileLeft.Children.Add(avatar);
                var banner = new RemoteImage { OwnerId=_ownId, ImageSlot="banner", File=me?["banner"], Height=96, Stretch=Stretch.UniformToFill };
                profileRight.Children.Add(new Border { Height=96, Background=UiKit.Brush("#404249"), CornerRadius=new CornerRadius(8), Child=banner });
                var (avatarLeftButtons, avatarRightButtons) = SettingsColumns(profileLeft);
                var (bannerLeftButtons, bannerRightButtons) = SettingsColumns(profileRight);
                // The preview is replaced only when `ChangeProfileImage` returns a `BitmapSource`;
                // any other result leaves the current image in place.
                UiKit.Button(avatarLeftButtons, Localization.T("更换头像"), async () => { if (await ChangeProfileImage("users.changeAvatar") is BitmapSource avatarImage) preview.Source = avatarImage; });
                // Removal sends the same mutation with an empty payload, then clears both `File`
                // and `Source` so the preview no longer shows the old image.
                UiKit.Button(avatarRightButtons, Localization.T("移除"), async () => { await _server.MutateAsync("users.changeAvatar", new { }); preview.File=null; preview.Source=null; });
                UiKit.Button(bannerLeftButtons, Localization.T("更换横幅"), async () => { if (await ChangeProfileImage("users.changeBanner") is BitmapSource bannerImage) banner.Source = bannerImage; });
                UiKit.Button(bannerRightButtons, Localization.T("移除"), async () => { await _server.MutateAsync("users.changeBanner", new { }); banner.File=null; banner.Source=null; });
                UiKit.Label(panel, Localization.T("头像和横幅会在操作后立即更新。"));
                // Missing user or missing name falls back to an empty string, so the input never
                // starts with null text; names are limited to 32 characters.
                var name = UiKit.Input(panel, Localization.T("显示名称"), me==null?"":Json.Str(me["name"], "") ?? "", 32);
                var bio = UiKit.Input(panel, Localization.T("关于我"), me==null?"":Json.Str(me["bio"], "") ?? "", 160, true);
                UiKit.Label(panel, Localization.T("资料颜色显示在个人资料卡的封面和强调条，不改变服务器身份组的姓名颜色。"));
                // A length limit of 7 fits exactly a `#RRGGBB` value. `#5865F2` is used when there
                // is no user or no stored colour.
                var color = UiKit.Input(panel, Localization.T("资料颜色"), me==null?"#5865F2":Json.Str(me["profileColor"], "#5865F2") ?? "#5865F2", 7);
                AddColorPresets(panel, color);
                UiKit.Button(panel, Localization.T("保存资料"), async () => {
                    // Name and colour are trimmed before sending, while the bio is sent exactly as
                    // typed.
                    await _server.MutateAsync("users.update", new { name=name.Text.Trim(), bio=bio.Text, profileColor=color.Text.Trim() });
                    // The local cache is updated only after the mutation returns without throwing,
                    // and with the same trimmed values, so other views show the saved profile
                    // without a reload.
                    if (_users.TryGetValue(_ownId, out var active)) { active["name"]=name.Text.Trim(); active["bio"]=bio.Text; active["profileColor"]=color.Text.Trim(); }
                    Notice(Localization.T("个人资料已保存。"));
                }, primary: true);
                break;
            case var value when value == Localization.T("账号与安全"):
                UiKit.Heading(panel, Localization.T("账号与安全"), Localization.T("当前账号：") + _settings.Identity);
                panel.Children.Add(UiKit.Text(Localization.T("服务器：") + _settings.Server, 13, "#B5BAC1", false));
                UiKit.Label(panel, Localization.T("当前密码")); var old=new PasswordBox { MaxLength=128 }; panel.Children.Add(old);
                UiKit.Label(panel, Localization.T("新密码")); var password=new PasswordBox { MaxLength=128 }; panel.Children.Add(password);
                UiKit.Label(panel, Localization.T("再次输入新密码")); var confirm=new PasswordBox { MaxLength=128 }; panel.Children.Add(confirm);
                UiKit.Button(panel, Localization.T("更新密码并重新登录"), async () => {
                    // The new password is checked before any server call: for example `abc`
                    // (length 3) or two different entries throw here and no request is sent.
                    if (password.Password.Length < 4 || password.Password!=confirm.Password) throw new ArgumentException(Localization.T("新密码至少 4 位，两次输入需一致。"));
                    await _server.MutateAsync("users.updatePassword", new { currentPassword=old.Password, password=password.Password, confirmPassword=confirm.Password });
                    old.Clear(); password.Clear(); confirm.Clear();
                    // Logout runs first and the login error text is set afterwards, so the message
                    // is visible on the login screen the user lands on.
                    await LogoutAsync(); LoginError.Text = Localization.T("密码已更新，请使用新密码登录。");
                }, primary: true);
                var remember = UiKit.Toggle(panel, Localization.T("自动登录此账号"), _settings.RememberLogin);
                // With auto-login off, a null token is stored while the renewal credential is
                // still looked up from the current `_token`, which this line requires to be
                // non-null.
                UiKit.Button(panel, Localization.T("保存登录设置"), () => { _settings.RememberLogin=remember.IsChecked==true; _settings.SetToken(_settings.RememberLogin?_token:null, _settings.GetRenewalCredential(_token!)); _settings.Save(); Notice(Localization.T("登录设置已保存。")); return Task.CompletedTask; });
                break;
            case var value when value == Localization.T("语音与视频"):
                RenderAudioSettings(panel); break;
            case var value when value == Localization.T("语言"):
                RenderLanguageSettings(panel); break;
            case var value when value == Localization.T("存储与缓存"):
                RenderCacheSettings(panel); break;
            case var value when value == Localization.T("本地录制"):
                RenderRecordingSettings(panel); break;
            case var value when value == Localization.T("提示音"):
                UiKit.Heading(panel, Localization.T("提示音"), Localization.T("沿用网页的提示音，使用当前输出设备播放。"));
                RenderSoundSettings(panel); break;
            case var value when value == Localization.T("通知"):
                UiKit.Heading(panel, Localization.T("通知"), Localization.T("关注朋友的新消息。频道右键菜单可单独关闭通知。"));
                var enabled = UiKit.Toggle(panel, Localization.T("启用桌面消息通知"), _settings.Notifications);
                var messagePreview = UiKit.Toggle(panel, Localization.T("在通知中显示消息内容"), _settings.NotificationPreview);
                var sound = UiKit.Toggle(panel, Localization.T("播放消息提示音"), _settings.NotificationSound);
                // Choice ids 0, 1 and 2 are cast directly to `MessageNotificationMode`, so they
                // must match that enum's numeric values.
                var choices = new[] { new Choice(0, Localization.T("所有消息")), new Choice(1, Localization.T("仅提及和回复我")), new Choice(2, Localization.T("不提醒")) };
                // If the stored mode matches none of the ids, the selector falls back to the first
                // choice, "all messages".
                var mode = UiKit.Select(panel, Localization.T("账号消息通知（同步到其他设备）"), choices, choices.FirstOrDefault(item => item.Id == (int)_settings.DefaultNotificationMode) ?? choices[0]);
                // The notification mode is written only when the selected item is a `Choice`; the
                // three toggles are always written.
                UiKit.Button(panel, Localization.T("保存通知设置"), () => { _settings.Notifications=enabled.IsChecked==true; _settings.NotificationPreview=messagePreview.IsChecked==true; _settings.NotificationSound=sound.IsChecked==true; if (mode.SelectedItem is Choice selection) _settings.DefaultNotificationMode=(MessageNotificationMode)selection.Id; _settings.Save(); Notice(Localization.T("通知设置已保存。")); return Task.CompletedTask; }, primary: true);
                break;
            case var value when value == Localization.T("外观与聊天"):
                UiKit.Heading(panel, Localization.T("外观与聊天"), Localization.T("调整消息字号、界面显示和输入习惯。"));
                AddThemeSelector(panel);
                var members = UiKit.Toggle(panel, Localization.T("显示右侧成员列表"), _settings.ShowMembers);
                var art = UiKit.Toggle(panel, Localization.T("显示服务器横幅与首页插画"), _settings.ShowArtwork);
                var motion = UiKit.Toggle(panel, Localization.T("减少动态效果"), _settings.ReduceMotion);
                // The size list holds `double` values because the save handler casts
                // `SelectedItem` straight to `double`.
                var text = UiKit.Select(panel, Localization.T("消息字体大小"), new[] { 12d, 14d, 16d, 18d }, _settings.TextSize);
                var enter = UiKit.Toggle(panel, Localization.T("按 Enter 发送消息（Shift + Enter 换行）"), _settings.EnterSends);
                var tray = UiKit.Toggle(panel, Localization.T("关闭窗口时保留在系统托盘"), _settings.MinimizeToTray);
                // `ApplyAppearance` runs before `Save`, so the new look is applied to the window
                // as soon as the button is pressed.
                UiKit.Button(panel, Localization.T("保存外观与聊天设置"), () => { _settings.ReduceMotion=motion.IsChecked==true; _settings.ShowMembers=members.IsChecked==true; _settings.ShowArtwork=art.IsChecked==true; _settings.TextSize=(double)text.SelectedItem; _settings.EnterSends=enter.IsChecked==true; _settings.MinimizeToTray=tray.IsChecked==true; ApplyAppearance(); _settings.Save(); Notice(Localization.T("设置已保存。")); return Task.CompletedTask; }, primary: true);
                break;
            case var value when value == Localization.T("快捷键"):
                UiKit.Heading(panel, Localization.T("快捷键"), Localization.T("常用操作，不必离开键盘。"));
                // These pairs are display text only; nothing here registers or changes the key
                // bindings.
                foreach (var shortcut in new[] { (Localization.T("麦克风静音 / 取消静音"), Localization.T("Ctrl + Shift + M（全局）")), (Localization.T("关闭 / 恢复声音"), Localization.T("Ctrl + Shift + D（全局）")), (Localization.T("快速切换"), Localization.T("Ctrl + K；空输入 Enter 返回上一频道")), (Localization.T("后退 / 前进"), "Alt + ← / →"), (Localization.T("上一个 / 下一个频道"), "Alt + ↑ / ↓"), (Localization.T("上一个 / 下一个服务器"), "Ctrl + Alt + ↑ / ↓"), (Localization.T("编辑上一条自己的消息"), Localization.T("空输入框按 ↑")), (Localization.T("消息列表：回复 / 编辑 / 置顶"), "R / E / P"), (Localization.T("搜索消息"), "Ctrl + F"), (Localization.T("切换界面区域"), "F6 / Shift + F6"), (Localization.T("打开设置"), "Ctrl + ,"), (Localization.T("关闭侧栏或取消回复"), "Esc"), (Localization.T("粘贴截图或文件"), "Ctrl + V"), (Localization.T("换行"), "Shift + Enter") })
                { var row=new StackPanel(); row.Children.Add(UiKit.Text(shortcut.Item1, 14, "#F2F3F5", true)); row.Children.Add(UiKit.Text(shortcut.Item2, 12, "#5865F2", false)); panel.Children.Add(UiKit.Card(row)); }
                break;
            case var value when value == Localization.T("关于 Cydario"):
                panel.Children.Add(new BrandSignature());
                // The version is shown as a prerelease when the informational version contains a
                // hyphen: `1.2.0-beta` gives true, while `1.2.0` or a missing attribute (null)
                // gives false.
                UiKit.Heading(panel, ControlLabProfile.Enabled ? ControlLabProfile.DisplayName : Localization.T("保持最新，随时相聚"), Localization.T("版本 ") + DesktopUpdate.DisplayVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!, System.Reflection.CustomAttributeExtensions.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(System.Reflection.Assembly.GetExecutingAssembly())?.InformationalVersion.Contains('-') == true));
                if (ControlLabProfile.Enabled)
                {
                    panel.Children.Add(UiKit.Text(ControlLabProfile.Description, 14, "#FEE75C", false));
                    panel.Children.Add(UiKit.Text(ControlLabProfile.UpdatesDisabledMessage, 13, "#F2F3F5", false));
                    var dryRun = UiKit.Toggle(panel, Localization.T("远程控制演练模式（不实际操作鼠标键盘）"), _settings.RemoteControlDryRun);
                    panel.Children.Add(UiKit.Text(Localization.T("双方使用相同模式。修改前先离开语音频道，保存后重新加入。关闭演练模式后，对方仍须逐次同意。"), 13, "#F2F3F5", false));
                    UiKit.Button(panel, Localization.T("保存远程控制模式"), () =>
                    {
                        // The mode cannot change while `_remote` is set; the user must leave the
                        // voice channel first, and the new mode applies only after rejoining.
                        if (_remote is not null) { Notice(Localization.T("请先离开语音频道，再修改远程控制模式。")); return Task.CompletedTask; }
                        _settings.RemoteControlDryRun = dryRun.IsChecked == true; _settings.Save(); Notice(Localization.T("远程控制模式已保存，请重新加入语音频道。")); return Task.CompletedTask;
                    }, primary: true).Tag = "settings-independent";
                }
                else
                {
                    var automatic = UiKit.Toggle(panel, Localization.T("自动检查并下载更新"), _settings.AutomaticUpdates);
                    // The status text block is kept in a field so update checks can replace its
                    // text after this page has been built.
                    _updateStatusText = UiKit.Text(_updateStatus, 13, "#F2F3F5", false);
                    panel.Children.Add(_updateStatusText);
                    UiKit.Button(panel, Localization.T("检查更新"), () => CheckForUpdatesAsync(true), primary: true);
                    // The restart button appears only when an installer is already waiting, and it
                    // reuses the same handler as the existing update-ready click.
                    if (_updateInstaller != null)
                        UiKit.Button(panel, Localization.T("重启并更新"), () => { UpdateReady_Click(this, new RoutedEventArgs()); return Task.CompletedTask; });
                    UiKit.Button(panel, Localization.T("保存更新设置"), () =>
                    {
                        _settings.AutomaticUpdates = automatic.IsChecked == true; _settings.Save();
                        // Turning updates off cancels any running update work through the
                        // cancellation source. Turning them on starts a background check that is
                        // not awaited, except in QA mode.
                        if (!_settings.AutomaticUpdates) _updateCancellation?.Cancel();
                        else if (!_qaMode) _ = CheckForUpdatesAsync(false);
                        return Task.CompletedTask;
                    });
                }
                // Opening the data directory through the shell shows it in the system file
                // browser.
                UiKit.Button(panel, Localization.T("打开日志文件夹"), () => { Process.Start(new ProcessStartInfo(Settings.DataDirectory) { UseShellExecute = true }); return Task.CompletedTask; });
                UiKit.Button(panel, Localization.T("查看第三方许可"), () => {
                    var license = Path.Combine(AppContext.BaseDirectory, "THIRD_PARTY_NOTICES.md");
                    // When no notice file sits next to the executable, the path five directories
                    // above the base directory is tried instead.
                    if (!File.Exists(license)) license = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../THIRD_PARTY_NOTICES.md"));
                    // If neither path exists, the button does nothing and shows no message.
                    if (File.Exists(license)) Process.Start(new ProcessStartInfo(license) { UseShellExecute = true }); return Task.CompletedTask; });
                break;
            default:
                // Any title that matches no case throws, so the steps after the switch never run
                // for unknown pages.
                throw new InvalidOperationException(Localization.T("设置页面没有实现：") + page);
        }
        // These run only after all the page's controls have been added, so they see the complete
        // panel.
        TrackSettingsForm();
        RenderSettingsAnchors();
    }
}
