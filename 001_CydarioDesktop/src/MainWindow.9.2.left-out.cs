/*
 * Another version of the "账号同步与收件箱" settings page (general, notification and tray options
 * stored on Settings members this version does not have). The built page is
 * RenderCloudSettingsAsync(Panel) in MainWindow.6.xaml.cs, which renders the cloud sync settings.
 */
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;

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
}
