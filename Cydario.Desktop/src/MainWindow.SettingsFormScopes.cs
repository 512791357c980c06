/*
 * Nested helper classes that back the settings screens of MainWindow, one per form, each holding
 * the controls it reads and a link back to the window. SettingsScope carries the window, the
 * target panel and cached removal delegates, and every form except MediaForm reaches the window
 * through it. Each handler reads its controls, writes the values into window._settings, saves them
 * and shows a notice. The profile and appearance forms first record a session, account generation
 * and form generation. They compare that record before acting, and again after an await, so a form
 * left over from an earlier sign-in or re-render never writes.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using Cydario.Core;
using Cydario.Core.Media;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using WinForms = System.Windows.Forms;
using Rectangle = System.Drawing.Rectangle;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class ProfileOpener
    {
        /// <summary>
        /// Hands the id to scope.window.ShowProfile and returns an already completed task, so the method
        /// fits a Task-returning callback without doing any asynchronous work.
        /// </summary>
        internal Task OpenProfile()
        {
            scope.window.ShowProfile(id);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Shared by all forms built for one settings render. window must be set before any handler
    /// runs, because the members below dereference it without a null check.
    /// </summary>
    private sealed class SettingsScope
    {
        public MainWindow? window;
        public System.Windows.Controls.StackPanel? panel;
        /// <summary>
        /// Filled lazily by ProfileForm through ??=, so the first removal stores the delegate and
        /// later clicks reuse the same instance.
        /// </summary>
        public Func<System.Threading.Tasks.Task>? removeAvatar;
        public Func<System.Threading.Tasks.Task>? removeBanner;

        internal Task RenderCloudSettings()
        {
            // Renders into the stored panel, so panel must also be assigned before this is called.
            return window.RenderCloudSettingsAsync(panel);
        }

        internal Task ClearAvatar()
        {
            // Sends users.changeAvatar with an empty argument object. ProfileForm passes this to
            // RemoveImageAsync as its removal action.
            return window._server.MutateAsync("users.changeAvatar", new { });
        }

        internal Task ClearBanner()
        {
            return window._server.MutateAsync("users.changeBanner", new { });
        }

        /// <summary>
        /// Compares Choice.Id with the integer value of the stored enum, so the combo item whose Id
        /// equals the saved mode is the one treated as the default.
        /// </summary>
        internal bool IsDefaultNotificationMode(Choice item)
        {
            return item.Id == (int)window._settings.DefaultNotificationMode;
        }

        internal Task CheckUpdates()
        {
            // Passes true, whereas UpdateForm's background check passes false.
            return window.CheckForUpdatesAsync(true);
        }

        internal Task InstallUpdate()
        {
            // Reuses the button's click handler by calling it directly with the window as sender
            // and a fresh RoutedEventArgs. The returned task is already complete.
            window.UpdateReady_Click(window, new RoutedEventArgs());
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// profileScope, profileAccount and profileGeneration record the state at the moment the form
    /// was built. IsCurrent compares them with the window's live values.
    /// </summary>
    private sealed class ProfileForm
    {
        public RemoteImage? preview;
        public RemoteImage? banner;
        public System.Windows.Controls.TextBox? color;
        public System.Windows.Controls.TextBlock? invalidColor;
        public System.Windows.Controls.Border? profileStripe;
        public System.Windows.Controls.Border? bannerPreview;
        public Cydario.Desktop.MainWindow.SurfaceContext? profileScope;
        public long profileAccount;
        public int profileGeneration;
        public System.Windows.Controls.TextBox? name;
        public System.Windows.Controls.TextBox? bio;
        public SettingsScope? scope;

        internal async Task ChangeAvatarAsync()
        {
            // A null result leaves the existing preview untouched, so the old picture stays on
            // screen when no new image comes back.
            BitmapSource? image = await scope.window.ChangeProfileImage("users.changeAvatar", null);
            if (image != null)
            {
                preview.Source = image;
            }
        }

        internal async Task RemoveAvatarAsync()
        {
            // The preview is cleared only when RemoveImageAsync reports true. Both File and Source
            // are reset so that neither the old path nor the old bitmap stays shown.
            if (await scope.window.RemoveImageAsync(scope.removeAvatar ??= scope.ClearAvatar))
            {
                preview.File = null;
                preview.Source = null;
            }
        }

        internal async Task ChangeBannerAsync()
        {
            BitmapSource? image = await scope.window.ChangeProfileImage("users.changeBanner", null);
            if (image != null)
            {
                banner.Source = image;
            }
        }

        internal async Task RemoveBannerAsync()
        {
            if (await scope.window.RemoveImageAsync(scope.removeBanner ??= scope.ClearBanner))
            {
                banner.File = null;
                banner.Source = null;
            }
        }

        /// <summary>
        /// The value is trimmed before validation. An invalid value shows the error and leaves both
        /// previews at the last valid colour. A valid value assigns one brush to both the stripe
        /// and the banner preview.
        /// </summary>
        internal void Color_TextChanged(object sender, TextChangedEventArgs e)
        {
            string value = color.Text.Trim();
            bool valid = MainWindow.IsProfileColor(value);
            invalidColor.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
            if (valid)
            {
                profileStripe.Background = bannerPreview.Background = MainWindow.ProfileAccentBrush(value);
            }
        }

        /// <summary>
        /// All four conditions must hold: the same session, an unchanged account generation, an
        /// unchanged form generation and a settings overlay that is still visible. Any change means
        /// the form belongs to an earlier sign-in or an earlier render.
        /// </summary>
        internal bool IsCurrent()
        {
            return profileScope.SameSession(scope.window)
                && profileAccount == scope.window._cloudAccountGeneration
                && profileGeneration == scope.window._settingsFormGeneration
                && scope.window.SettingsOverlay.IsVisible;
        }

        internal async Task SaveAsync()
        {
            // Checked before any input is read, so a stale form returns silently and sends
            // nothing.
            if (!IsCurrent())
            {
                return;
            }

            // Uses the connection recorded in profileScope rather than window._server, so the
            // update goes to the session the form was opened for.
            ServerConnection? connection = profileScope.Connection;
            if (connection?.Connected != true)
            {
                throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
            }

            // The name and the accent are trimmed, while the bio is sent exactly as typed. For
            // example, "  Ann " becomes "Ann", and a name made only of spaces becomes empty and is
            // rejected below.
            string displayName = name.Text.Trim();
            string biography = bio.Text;
            string accent = color.Text.Trim();
            if (displayName.Length == 0)
            {
                throw new ArgumentException(Localization.T("请输入显示名称。"));
            }
            if (!MainWindow.IsProfileColor(accent))
            {
                // Reuses the inline error text as the exception message, so the reported failure
                // matches what the form already shows.
                throw new ArgumentException(invalidColor.Text);
            }

            // The cached user node is captured before the await, so the code can tell afterwards
            // whether the cache entry was replaced while the request was running.
            JsonNode? user = scope.window._users.GetValueOrDefault(profileScope.AccountId);
            await connection.MutateAsync("users.update", new { name = displayName, bio = biography, profileColor = accent });
            // The session may have changed while the request was in flight. In that case both the
            // local cache update and the notice are skipped.
            if (!IsCurrent())
            {
                return;
            }

            // The node is patched only if the cache still holds the very same object. A node
            // stored in the meantime is left alone. When no node was cached, nothing is patched
            // but the notice still appears.
            if (user != null && ReferenceEquals(user, scope.window._users.GetValueOrDefault(profileScope.AccountId)))
            {
                user["name"] = displayName;
                user["bio"] = biography;
                user["profileColor"] = accent;
            }
            scope.window.Notice(Localization.T("个人资料已保存。"), NoticeKind.Info);
        }
    }

    private sealed class PasswordForm
    {
        public System.Windows.Controls.PasswordBox? password;
        public System.Windows.Controls.PasswordBox? confirm;
        public System.Windows.Controls.PasswordBox? old;
        public System.Windows.Controls.CheckBox? remember;
        public SettingsScope? scope;

        /// <summary>
        /// A new password shorter than 4 characters, or one that differs from the confirmation,
        /// throws before any request is sent. "abc" fails, while "abcd" passes if it is confirmed
        /// identically. The request uses window._server.
        /// </summary>
        internal async Task ChangePasswordAsync()
        {
            if (password.Password.Length < 4 || password.Password != confirm.Password)
            {
                throw new ArgumentException(Localization.T("新密码至少 4 位，两次输入需一致。"));
            }

            await scope.window._server.MutateAsync("users.updatePassword", new
            {
                currentPassword = old.Password,
                newPassword = password.Password,
                confirmNewPassword = confirm.Password
            });
            // The boxes are cleared only after the mutation succeeds. If it throws, all three
            // entries stay as typed. The login message is set only after LogoutAsync has finished.
            old.Clear();
            password.Clear();
            confirm.Clear();
            await scope.window.LogoutAsync();
            scope.window.LoginError.Text = Localization.T("密码已更新，请使用新密码登录。");
        }

        internal Task SaveLogin()
        {
            MainWindow window = scope.window;
            string? token = window._token;
            // The renewal credential is looked up for the current token before RememberLogin
            // changes. It is passed to SetToken whether the token itself is kept or replaced with
            // null.
            string? renewal = token != null ? window._settings.GetRenewalCredential(token) : null;
            // An indeterminate (null) checkbox counts as false.
            window._settings.RememberLogin = remember.IsChecked.GetValueOrDefault();
            window._settings.SetToken(window._settings.RememberLogin ? window._token : null, renewal);
            window._settings.Save();
            window.Notice(Localization.T("登录设置已保存。"), NoticeKind.Info);
            return Task.CompletedTask;
        }
    }

    private sealed class NotificationForm
    {
        public System.Windows.Controls.CheckBox? enabled;
        public System.Windows.Controls.CheckBox? preview;
        public System.Windows.Controls.CheckBox? sound;
        public System.Windows.Controls.ComboBox? mode;
        public SettingsScope? scope;

        /// <summary>
        /// The mode is changed only when a Choice is selected; otherwise the stored mode is kept.
        /// The cast from Choice.Id to the enum mirrors the comparison in IsDefaultNotificationMode.
        /// </summary>
        internal Task Save()
        {
            MainWindow window = scope.window;
            window._settings.Notifications = enabled.IsChecked.GetValueOrDefault();
            window._settings.NotificationPreview = preview.IsChecked.GetValueOrDefault();
            window._settings.NotificationSound = sound.IsChecked.GetValueOrDefault();
            if (mode.SelectedItem is Choice choice)
            {
                window._settings.DefaultNotificationMode = (MessageNotificationMode)choice.Id;
            }
            window._settings.Save();
            window.Notice(Localization.T("通知设置已保存。"), NoticeKind.Info);
            return Task.CompletedTask;
        }
    }

    private sealed class AppearanceForm
    {
        public Cydario.Desktop.MainWindow.SurfaceContext? appearanceScope;
        public long appearanceAccount;
        public string? appearanceServer;
        public int appearanceForm;
        public System.Windows.Controls.ComboBox? spoiler;
        public System.Windows.Controls.CheckBox? motion;
        public System.Windows.Controls.CheckBox? members;
        public System.Windows.Controls.CheckBox? art;
        public System.Windows.Controls.ComboBox? text;
        public System.Windows.Controls.CheckBox? enter;
        public System.Windows.Controls.CheckBox? tray;
        public SettingsScope? scope;

        internal Task Save()
        {
            MainWindow window = scope.window;
            // Besides the session and the generations, this also compares the server address. Any
            // mismatch returns silently, with no settings written and no notice.
            if (!appearanceScope.SameSession(window)
                || appearanceAccount != window._cloudAccountGeneration
                || appearanceServer != window._settings.Server
                || appearanceForm != window._settingsFormGeneration
                || !window.SettingsOverlay.IsVisible)
            {
                return Task.CompletedTask;
            }

            // Index 2 maps to "always" and index 1 to "moderated". Every other index, including 0
            // and -1 for no selection, maps to "click".
            window._settings.SpoilerDisplay = spoiler.SelectedIndex == 2 ? "always" : spoiler.SelectedIndex == 1 ? "moderated" : "click";
            // Spoilers are refreshed right after their setting changes, before the other fields
            // are assigned and before anything is saved.
            window.RefreshSpoilerDisplays(false);
            window._settings.ReduceMotion = motion.IsChecked.GetValueOrDefault();
            window._settings.ShowMembers = members.IsChecked.GetValueOrDefault();
            window._settings.ShowArtwork = art.IsChecked.GetValueOrDefault();
            // SelectedItem is unboxed to double. The combo's items must therefore be boxed doubles
            // and one must be selected, or the cast throws and nothing below runs.
            window._settings.TextSize = (double)text.SelectedItem;
            window._settings.EnterSends = enter.IsChecked.GetValueOrDefault();
            window._settings.MinimizeToTray = tray.IsChecked.GetValueOrDefault();
            // Runs only after every field has been assigned, so the window is restyled from the
            // complete set of new values before it is persisted.
            window.ApplyAppearance();
            window._settings.Save();
            window.Notice(Localization.T("设置已保存。"), NoticeKind.Info);
            return Task.CompletedTask;
        }
    }

    private sealed class RemoteControlForm
    {
        public System.Windows.Controls.CheckBox? dryRun;
        public SettingsScope? scope;

        internal Task Save()
        {
            MainWindow window = scope.window;
            // While _remote is non-null, the mode is not changed and nothing is saved; only the
            // notice is shown.
            if (window._remote != null)
            {
                window.Notice(Localization.T("请先离开语音频道，再修改远程控制模式。"), NoticeKind.Info);
                return Task.CompletedTask;
            }
            window._settings.RemoteControlDryRun = dryRun.IsChecked.GetValueOrDefault();
            window._settings.Save();
            window.Notice(Localization.T("远程控制模式已保存，请重新加入语音频道。"), NoticeKind.Info);
            return Task.CompletedTask;
        }
    }

    private sealed class UpdateForm
    {
        public System.Windows.Controls.CheckBox? automatic;
        public SettingsScope? scope;

        internal Task Save()
        {
            MainWindow window = scope.window;
            // The choice is saved before acting on it. Turning updates off cancels any pending
            // update work through _updateCancellation, if there is any. Turning them on starts a
            // check without awaiting it, unless _qaMode is set, and its outcome is not observed
            // here.
            window._settings.AutomaticUpdates = automatic.IsChecked.GetValueOrDefault();
            window._settings.Save();
            if (!window._settings.AutomaticUpdates)
            {
                window._updateCancellation?.Cancel();
            }
            else if (!window._qaMode)
            {
                _ = window.CheckForUpdatesAsync(false);
            }
            return Task.CompletedTask;
        }
    }

    private sealed partial class MediaForm
    {
        /// <summary>
        /// MediaForm holds its own window reference instead of going through a SettingsScope.
        /// </summary>
        public Cydario.Desktop.MainWindow? window;
        public System.Windows.Controls.ComboBox? input;
        public System.Windows.Controls.ComboBox? output;
        public System.Windows.Controls.Slider? noiseStrength;
        public System.Windows.Controls.TextBlock? releaseLabel;
        public System.Windows.Controls.Slider? releaseDelay;
        public System.Windows.Controls.TextBlock? report;
        public System.Windows.Controls.ComboBox? encoder;
        public System.Windows.Controls.ComboBox? smoothing;
        public System.Windows.Controls.ComboBox? voiceQuality;
        public System.Windows.Controls.ComboBox? applicationQuality;
        public System.Windows.Controls.CheckBox? noise;
        public System.Windows.Controls.CheckBox? echo;
        public System.Windows.Controls.Slider? threshold;
        public System.Windows.Controls.CheckBox? ptt;
        public System.Windows.Controls.ComboBox? pttKey;
        public System.Windows.Controls.ComboBox? camera;
        public System.Windows.Controls.Slider? volume;
        public System.Windows.Controls.Slider? gain;
        public System.Windows.Controls.ComboBox? height;
        public System.Windows.Controls.ComboBox? fps;
        public System.Windows.Controls.ComboBox? bitrate;

        internal bool IsSelectedInput(AudioDevice device)
        {
            // A stored device of null is mapped to an empty Id, so when nothing has been saved the
            // device whose Id is "" counts as selected.
            return device.Id == (window._settings.InputDevice ?? "");
        }

        internal bool IsSelectedOutput(AudioDevice device)
        {
            return device.Id == (window._settings.OutputDevice ?? "");
        }

        internal Task RefreshDevices()
        {
            // The microphone check is stopped before the lists are rebuilt. The current ids are
            // read first so the same devices can be reselected afterwards.
            window.StopMicrophoneCheck();
            string? inputId = (input.SelectedItem as AudioDevice)?.Id;
            string? outputId = (output.SelectedItem as AudioDevice)?.Id;
            input.ItemsSource = MainWindow.SafeAudioDevices(true, inputId);
            // First throws when no device has that Id. The code relies on SafeAudioDevices
            // including the id it was given; a null id is matched as "".
            input.SelectedItem = input.Items.Cast<AudioDevice>().First(d => d.Id == (inputId ?? ""));
            output.ItemsSource = MainWindow.SafeAudioDevices(false, outputId);
            output.SelectedItem = output.Items.Cast<AudioDevice>().First(d => d.Id == (outputId ?? ""));
            return Task.CompletedTask;
        }

        internal void Noise_Checked(object sender, RoutedEventArgs e)
        {
            // The strength slider can be changed only while noise suppression is checked.
            noiseStrength.IsEnabled = true;
        }

        internal void Noise_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking disables the slider but keeps its value.
            noiseStrength.IsEnabled = false;
        }
    }
}
