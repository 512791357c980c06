/*
 * Nested helper classes for the main window. The settings forms copy their controls' values into
 * the window's `_settings`, persist them and show a notice. The private-call classes pass server
 * call events on through `owner.Ui` and `Safe`, and drive ringing, accept and end. The activity
 * launchers and the settings change watch both check a token held on the window,
 * `_activityLauncherChannel` or `_settingsFormGeneration`, so that work from a closed modal or a
 * rebuilt settings form does nothing. Every `Save` does its work in one pass and returns a
 * completed task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;
using Cydario.Core.Media;
namespace Cydario.Desktop;
public partial class MainWindow : Window
{
    private sealed partial class NotificationSettingsForm
    {
        /// <summary>
        /// Writes every toggle first, then the mode, then persists and shows a notice.
        /// `GetValueOrDefault` turns an unchecked or indeterminate toggle into false.
        /// </summary>
        internal Task Save()
        {
            parent.window._settings.Notifications = ((System.Windows.Controls.Primitives.ToggleButton)enabled).IsChecked.GetValueOrDefault();
            parent.window._settings.NotificationPreview = ((System.Windows.Controls.Primitives.ToggleButton)preview).IsChecked.GetValueOrDefault();
            parent.window._settings.NotificationSound = ((System.Windows.Controls.Primitives.ToggleButton)sound).IsChecked.GetValueOrDefault();
            // `as` gives null when nothing is selected or the item is not a `Choice`, so the guard
            // below keeps the previous default mode instead of throwing.
            MainWindow.Choice a = ((System.Windows.Controls.Primitives.Selector)mode).SelectedItem as MainWindow.Choice;
            if ((object)a != null)
            {
                // The choice's `Id` is used as the enum's numeric value, so the combo's `Id`s must
                // line up with the `MessageNotificationMode` values.
                parent.window._settings.DefaultNotificationMode = (Cydario.Core.MessageNotificationMode)a.Id;
            }
            parent.window._settings.Save();
            parent.window.Notice(Cydario.Core.Localization.T("通知设置已保存。"));
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// Holds the appearance page's controls and the scope that leads back to the window. The page
    /// fills these fields before `Save` is called.
    /// </summary>
    private sealed class AppearanceSettingsForm
    {
        public System.Windows.Controls.CheckBox motion;
        public System.Windows.Controls.CheckBox members;
        public System.Windows.Controls.CheckBox art;
        public System.Windows.Controls.ComboBox text;
        public System.Windows.Controls.CheckBox enter;
        public System.Windows.Controls.CheckBox tray;
        public MainWindow.SettingsScope parent;
        internal Task Save()
        {
            parent.window._settings.ReduceMotion = ((System.Windows.Controls.Primitives.ToggleButton)motion).IsChecked.GetValueOrDefault();
            parent.window._settings.ShowMembers = ((System.Windows.Controls.Primitives.ToggleButton)members).IsChecked.GetValueOrDefault();
            parent.window._settings.ShowArtwork = ((System.Windows.Controls.Primitives.ToggleButton)art).IsChecked.GetValueOrDefault();
            // This unboxing cast throws unless the size combo has an item selected and that item
            // is a boxed double.
            parent.window._settings.TextSize = (double)((System.Windows.Controls.Primitives.Selector)text).SelectedItem;
            parent.window._settings.EnterSends = ((System.Windows.Controls.Primitives.ToggleButton)enter).IsChecked.GetValueOrDefault();
            parent.window._settings.MinimizeToTray = ((System.Windows.Controls.Primitives.ToggleButton)tray).IsChecked.GetValueOrDefault();
            // Runs after every appearance field has been set and before the settings are
            // persisted.
            parent.window.ApplyAppearance();
            parent.window._settings.Save();
            parent.window.Notice(Cydario.Core.Localization.T("设置已保存。"));
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// Stores the dry-run flag only while no remote session (`_remote`) is active.
    /// </summary>
    private sealed class RemoteControlSettingsForm
    {
        public System.Windows.Controls.CheckBox dryRun;
        public MainWindow.SettingsScope parent;
        internal Task Save()
        {
            // While `_remote` is set, nothing is written. The user is told to leave the voice
            // channel first, and the dry-run flag keeps its old value.
            if ((object)parent.window._remote != null)
            {
                parent.window.Notice(Cydario.Core.Localization.T("请先离开语音频道，再修改远程控制模式。"));
                return Task.CompletedTask;
            }
            parent.window._settings.RemoteControlDryRun = ((System.Windows.Controls.Primitives.ToggleButton)dryRun).IsChecked.GetValueOrDefault();
            parent.window._settings.Save();
            // The new mode is only persisted here, and the notice asks the user to rejoin voice.
            parent.window.Notice(Cydario.Core.Localization.T("远程控制模式已保存，请重新加入语音频道。"));
            return Task.CompletedTask;
        }
    }
    private sealed class UpdateSettingsForm
    {
        public System.Windows.Controls.CheckBox automatic;
        public MainWindow.SettingsScope parent;
        /// <summary>
        /// The flag is persisted before acting on it. Turning updates off cancels any pending
        /// update work. Turning them on starts a check unless the window is in QA mode.
        /// </summary>
        internal Task Save()
        {
            parent.window._settings.AutomaticUpdates = ((System.Windows.Controls.Primitives.ToggleButton)automatic).IsChecked.GetValueOrDefault();
            parent.window._settings.Save();
            if (!parent.window._settings.AutomaticUpdates)
            {
                // The null-conditional call makes this a no-op when no update cancellation source
                // exists.
                parent.window._updateCancellation?.Cancel();
            }
            else if (!parent.window._qaMode)
            {
                // Not awaited, so the check runs on past this return and its completion is not
                // observed here.
                parent.window.CheckForUpdatesAsync(false);
            }
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// Holds the voice and video page's controls plus the owning window, whose `_settings` these
    /// members read and write.
    /// </summary>
    private sealed class MediaSettingsForm
    {
        public MainWindow owner;
        public System.Windows.Controls.ComboBox input;
        public System.Windows.Controls.ComboBox output;
        public System.Windows.Controls.Slider noiseStrength;
        public System.Windows.Controls.TextBlock report;
        public System.Windows.Controls.ComboBox encoder;
        public System.Windows.Controls.ComboBox smoothing;
        public System.Windows.Controls.ComboBox voiceQuality;
        public System.Windows.Controls.ComboBox applicationQuality;
        public System.Windows.Controls.CheckBox noise;
        public System.Windows.Controls.CheckBox echo;
        public System.Windows.Controls.Slider threshold;
        public System.Windows.Controls.CheckBox ptt;
        public System.Windows.Controls.ComboBox pttKey;
        public System.Windows.Controls.ComboBox camera;
        public System.Windows.Controls.Slider volume;
        public System.Windows.Controls.Slider gain;
        public System.Windows.Controls.ComboBox height;
        public System.Windows.Controls.ComboBox fps;
        public System.Windows.Controls.ComboBox bitrate;
        internal bool IsSavedInput(Cydario.Core.Media.AudioDevice d)
        {
            // A null saved input id is compared as an empty string instead of throwing.
            return d.Id == (owner._settings.InputDevice ?? "");
        }
        internal bool IsSavedOutput(Cydario.Core.Media.AudioDevice d)
        {
            return d.Id == (owner._settings.OutputDevice ?? "");
        }
        /// <summary>
        /// Rebuilds both device lists and keeps the user's current picks, even ones not yet saved.
        /// </summary>
        internal Task RefreshDevices()
        {
            // The microphone check is stopped before the device lists are replaced.
            owner.StopMicrophoneCheck();
            // The selected ids are read before `ItemsSource` is swapped, because a new source
            // replaces the items they came from. Each id is passed to `SafeAudioDevices`. `First`
            // then needs an item whose `Id` equals the old id, or an empty `Id` when nothing was
            // selected; otherwise it throws `InvalidOperationException`.
            string text = (((System.Windows.Controls.Primitives.Selector)input).SelectedItem as Cydario.Core.Media.AudioDevice)?.Id;
            string text2 = (((System.Windows.Controls.Primitives.Selector)output).SelectedItem as Cydario.Core.Media.AudioDevice)?.Id;
            ((System.Windows.Controls.ItemsControl)input).ItemsSource = (System.Collections.IEnumerable)MainWindow.SafeAudioDevices(true, text);
            ((System.Windows.Controls.Primitives.Selector)input).SelectedItem = (object)System.Linq.Enumerable.First<Cydario.Core.Media.AudioDevice>(System.Linq.Enumerable.Cast<Cydario.Core.Media.AudioDevice>((System.Collections.IEnumerable)((System.Windows.Controls.ItemsControl)input).Items), new System.Func<Cydario.Core.Media.AudioDevice, bool>((Cydario.Core.Media.AudioDevice d) => d.Id == (text ?? "")));
            ((System.Windows.Controls.ItemsControl)output).ItemsSource = (System.Collections.IEnumerable)MainWindow.SafeAudioDevices(false, text2);
            ((System.Windows.Controls.Primitives.Selector)output).SelectedItem = (object)System.Linq.Enumerable.First<Cydario.Core.Media.AudioDevice>(System.Linq.Enumerable.Cast<Cydario.Core.Media.AudioDevice>((System.Collections.IEnumerable)((System.Windows.Controls.ItemsControl)output).Items), new System.Func<Cydario.Core.Media.AudioDevice, bool>((Cydario.Core.Media.AudioDevice d) => d.Id == (text2 ?? "")));
            return Task.CompletedTask;
        }
        /// <summary>
        /// This pair only flips the noise-strength slider's `IsEnabled`; sender and args are
        /// ignored. The slider keeps its value either way, and `Save` still reads it.
        /// </summary>
        internal void EnableNoiseStrength(object sender, System.Windows.RoutedEventArgs e)
        {
            ((System.Windows.UIElement)noiseStrength).IsEnabled = true;
        }
        internal void DisableNoiseStrength(object sender, System.Windows.RoutedEventArgs e)
        {
            ((System.Windows.UIElement)noiseStrength).IsEnabled = false;
        }
        /// <summary>
        /// Item predicates like this one let the page pick the saved entry by `Id`.
        /// </summary>
        internal bool IsSavedPushToTalkKey(MainWindow.Choice k)
        {
            return k.Id == owner._settings.PushToTalkKey;
        }
        /// <summary>
        /// Encoder entries are held as `AudioDevice` items and matched on `Id` against the saved
        /// encoder.
        /// </summary>
        internal bool IsSavedEncoder(Cydario.Core.Media.AudioDevice x)
        {
            return x.Id == owner._settings.Encoder;
        }
        internal bool IsSavedSmoothing(MainWindow.Choice o)
        {
            return o.Id == owner._settings.ScreenPlayoutMilliseconds;
        }
        /// <summary>
        /// Shows a progress text, then probes the selected encoder with no cancellation. The cast
        /// needs a selection, or the `.Id` access throws. Because the await keeps the calling
        /// context, the report is updated where it started.
        /// </summary>
        internal async Task ProbeEncoderAsync()
        {
            report.Text = Cydario.Core.Localization.T("正在检测…");
            Cydario.Core.Media.EncoderProbe encoderProbe = await Cydario.Core.Media.NativeCapture.ProbeScreenAsync(((Cydario.Core.Media.AudioDevice)(object)((System.Windows.Controls.Primitives.Selector)encoder).SelectedItem).Id, default(CancellationToken));
            // One of two fixed colors, chosen by `Available`. The text below adds the probe's
            // `Detail` to an available or unavailable prefix.
            report.Foreground = ThemePalette.TextColor(encoderProbe.Available ? "#A7D9BA" : "#F2A6A6");
            report.Text = (encoderProbe.Available ? (Cydario.Core.Localization.T("可用 · ") + encoderProbe.Detail) : (Cydario.Core.Localization.T("不可用 · ") + encoderProbe.Detail));
        }
        /// <summary>
        /// Every unboxing or `Choice` and `AudioDevice` cast here throws if its combo has no
        /// selection of the expected type. In that case nothing reaches `Save`, although fields
        /// assigned before the failing cast are already changed in memory.
        /// </summary>
        internal Task Save()
        {
            owner._settings.ScreenPlayoutMilliseconds = ((MainWindow.Choice)(object)((System.Windows.Controls.Primitives.Selector)smoothing).SelectedItem).Id;
            owner._settings.VoiceBitrateKbps = (int)((System.Windows.Controls.Primitives.Selector)voiceQuality).SelectedItem;
            owner._settings.ApplicationBitrateKbps = (int)((System.Windows.Controls.Primitives.Selector)applicationQuality).SelectedItem;
            owner._settings.NoiseSuppression = ((System.Windows.Controls.Primitives.ToggleButton)noise).IsChecked.GetValueOrDefault();
            // The slider's double is truncated, not rounded: 24.7 is stored as 24.
            owner._settings.NoiseSuppressionDb = (int)((System.Windows.Controls.Primitives.RangeBase)noiseStrength).Value;
            owner._settings.EchoCancellation = ((System.Windows.Controls.Primitives.ToggleButton)echo).IsChecked.GetValueOrDefault();
            owner._settings.VoiceThreshold = ((System.Windows.Controls.Primitives.RangeBase)threshold).Value;
            owner._settings.PushToTalk = ((System.Windows.Controls.Primitives.ToggleButton)ptt).IsChecked.GetValueOrDefault();
            owner._settings.PushToTalkKey = ((MainWindow.Choice)(object)((System.Windows.Controls.Primitives.Selector)pttKey).SelectedItem).Id;
            owner._settings.CameraDevice = ((Cydario.Core.Media.AudioDevice)(object)((System.Windows.Controls.Primitives.Selector)camera).SelectedItem).Id;
            owner._settings.InputDevice = ((Cydario.Core.Media.AudioDevice)(object)((System.Windows.Controls.Primitives.Selector)input).SelectedItem).Id;
            owner._settings.OutputDevice = ((Cydario.Core.Media.AudioDevice)(object)((System.Windows.Controls.Primitives.Selector)output).SelectedItem).Id;
            owner._settings.OutputVolume = ((System.Windows.Controls.Primitives.RangeBase)volume).Value;
            owner._settings.MicrophoneGain = ((System.Windows.Controls.Primitives.RangeBase)gain).Value;
            owner._settings.Encoder = ((Cydario.Core.Media.AudioDevice)(object)((System.Windows.Controls.Primitives.Selector)encoder).SelectedItem).Id;
            owner._settings.ShareHeight = (int)((System.Windows.Controls.Primitives.Selector)height).SelectedItem;
            owner._settings.ShareFps = (int)((System.Windows.Controls.Primitives.Selector)fps).SelectedItem;
            // The bitrate combo lists values in thousands, so a selected 6 is stored as 6000 in
            // `ShareBitrateKbps`.
            owner._settings.ShareBitrateKbps = (int)((System.Windows.Controls.Primitives.Selector)bitrate).SelectedItem * 1000;
            owner._settings.Save();
            owner.Notice(Cydario.Core.Localization.T("语音与视频设置已保存。"));
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// Binds a private-call handler to the connection it was subscribed on.
    /// </summary>
    private sealed class PrivateCallSubscription
    {
        public MainWindow owner;
        public ServerConnection connection;
        /// <summary>
        /// Each event gets its own dispatch object that carries the payload and this subscription.
        /// That object's `Dispatch` is handed to `owner.Ui`.
        /// </summary>
        internal void OnPrivateCall(JsonNode n)
        {
            PrivateCallDispatch dispatch = new PrivateCallDispatch();
            dispatch.subscription = this;
            dispatch.n = n;
            owner.Ui(dispatch.Dispatch);
        }
    }
    private sealed class PrivateCallDispatch
    {
        public JsonNode n;
        public PrivateCallSubscription subscription;
        /// <summary>
        /// Reference equality drops events from a connection that is no longer the window's current
        /// `_server`, such as one replaced by a reconnect.
        /// </summary>
        internal void Dispatch()
        {
            if ((object)subscription.owner._server == (object)subscription.connection)
            {
                subscription.owner.Safe(ReceiveAsync, false);
            }
        }
        internal Task ReceiveAsync()
        {
            return subscription.owner.ReceivePrivateCallAsync(n);
        }
    }
    /// <summary>
    /// Holds one call's id and payload for the ring timer and the call buttons.
    /// </summary>
    private sealed class PrivateCallControls
    {
        public MainWindow owner;
        public string id;
        public JsonNode call;
        /// <summary>
        /// The timer stops itself once the current call is missing, has no state, or has left
        /// "ringing". Only while it is "ringing" does each tick play the ring tone.
        /// </summary>
        internal void RingTimer_Tick(object sender, EventArgs e)
        {
            JsonNode node = owner._privateCall;
            string text;
            if (node == null)
            {
                text = null;
            }
            else
            {
                JsonNode jsonNode = node["state"];
                text = ((jsonNode == null) ? null : Cydario.Core.Json.Str(jsonNode, ""));
            }
            if (text == "ringing")
            {
                owner.PlaySound(NotificationTone.CallRing, false);
            }
            else
            {
                owner._callRingTimer.Stop();
            }
        }
        internal string ParticipantName(JsonNode n)
        {
            // A participant node that does not read as an int falls back to user id 0.
            return owner.UserName(Cydario.Core.Json.Int(n, 0));
        }
        /// <summary>
        /// Voice is left before the server is asked to accept. If the request throws, the user has
        /// still left voice, and the exception propagates.
        /// </summary>
        internal async Task AcceptAsync()
        {
            if ((object)owner._voice != null)
            {
                await owner.LeaveVoiceAsync(false);
            }
            // The server's reply, not the local payload, is what updates the call state.
            JsonNode accepted = await owner._server.MutateAsync("calls.accept", new bx<string>(id), default(CancellationToken));
            await owner.ReceivePrivateCallAsync(accepted);
        }
        internal Task Mute()
        {
            // Reuses the toolbar handlers, passing the window as sender and empty args.
            owner.Mute_Click(owner, new System.Windows.RoutedEventArgs());
            return Task.CompletedTask;
        }
        internal Task Deafen()
        {
            owner.Deafen_Click(owner, new System.Windows.RoutedEventArgs());
            return Task.CompletedTask;
        }
        /// <summary>
        /// The call is ended locally first, so the UI updates even when offline, and only then on
        /// the server.
        /// </summary>
        internal async Task EndAsync()
        {
            // The stored payload is deep-cloned so it stays unchanged. `AsObject` throws if the
            // call payload is not a JSON object.
            JsonNode ended = call.DeepClone();
            ended.AsObject().Remove("_callEpoch");
            ended.AsObject().Remove("_callRevision");
            ended["state"] = "ended";
            await owner.ReceivePrivateCallAsync(ended);
            // A null `_server` counts as disconnected, so the server request is skipped.
            if (!(owner._server?.Connected ?? false))
            {
                return;
            }
            try
            {
                await owner._server.MutateAsync("calls.end", new bx<string>(id), default(CancellationToken));
            }
            catch (RpcException ex) when (ex.Code == "NOT_FOUND" || ex.Code == "BAD_REQUEST")
            {
            }
        }
    }
    /// <summary>
    /// `_activityLauncherChannel` on the window works as a token. A launcher acts only while that
    /// field still equals the channel it was built for, and `ClearLauncherChannel` sets it to 0 to
    /// stop pending launches.
    /// </summary>
    private sealed class ActivityLauncher
    {
        public MainWindow owner;
        public int channel;
        public Func<Task> launchTactics;
        public Func<string, Task> launchGame;
        public System.Windows.Controls.Button tactics;
        internal void ClearLauncherChannel()
        {
            owner._activityLauncherChannel = 0;
        }
        internal async Task LaunchTacticsAsync()
        {
            // For example, a launcher for channel 12 does nothing once the modal has reset the
            // field to 0 or opened for another channel.
            if (owner._activityLauncherChannel != channel)
            {
                return;
            }
            // The modal is closed before the launch, so `launchTactics` runs with no modal open.
            owner.CloseModal();
            await owner.Safe(launchTactics, false);
        }
        internal async void Tactics_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await LaunchTacticsAsync();
        }
        internal bool IsLauncherChannel(ChannelItem c)
        {
            return c.Id == channel;
        }
        internal void FocusTactics(object sender, System.Windows.RoutedEventArgs e)
        {
            ((System.Windows.UIElement)tactics).Focus();
        }
    }
    private sealed class GameLaunch
    {
        public string game;
        public ActivityLauncher launcher;
        internal async Task LaunchAsync()
        {
            if (launcher.owner._activityLauncherChannel != launcher.channel)
            {
                return;
            }
            launcher.owner.CloseModal();
            await launcher.owner.Safe(OpenGame, false);
        }
        internal Task OpenGame()
        {
            // A supplied `launchGame` callback takes priority. Without one, the game opens through
            // the window's own `OpenGameAsync`.
            return (launcher.launchGame != null) ? launcher.launchGame(game) : launcher.owner.OpenGameAsync(game);
        }
        internal async void Game_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await LaunchAsync();
        }
    }
    /// <summary>
    /// Ties a change watch to one build of the settings form through `generation`.
    /// </summary>
    private sealed class SettingsChangeWatch
    {
        public int generation;
        public MainWindow owner;
        internal void Attach()
        {
            SettingsChangeState state = new SettingsChangeState();
            state.watch = this;
            // A stale watch returns without attaching anything when the form has been rebuilt
            // since this watch was made.
            if (generation != owner._settingsFormGeneration)
            {
                return;
            }
            // Gathers text boxes, combos, check boxes and sliders under the settings body,
            // narrowed further by a second cached predicate from `MainWindow.dd`.
            state.inputs = System.Linq.Enumerable.ToArray<DependencyObject>(System.Linq.Enumerable.Where<DependencyObject>(System.Linq.Enumerable.Where<DependencyObject>(MainWindow.SettingsDescendants(owner.SettingsBody), (DependencyObject c) => c is System.Windows.Controls.TextBox || c is System.Windows.Controls.ComboBox || c is System.Windows.Controls.CheckBox || c is System.Windows.Controls.Slider), MainWindow.dd.ban ?? (MainWindow.dd.ban = MainWindow.dd.avb.bgp)));
            // `original` is parallel to `inputs`: `original[i]` is the value of `inputs[i]` when
            // the watch attached.
            state.original = System.Linq.Enumerable.ToArray<object>(System.Linq.Enumerable.Select<DependencyObject, object>(state.inputs, MainWindow.db.ava ?? (MainWindow.db.ava = MainWindow.ControlValue)));
            // Handlers go on the body's direct `Border` children and catch bubbling text,
            // selection, check, uncheck and value events from inside them. Every kind of change
            // goes to `state.Input_Changed`.
            foreach (System.Windows.Controls.Border item in System.Linq.Enumerable.OfType<System.Windows.Controls.Border>((System.Collections.IEnumerable)((System.Windows.Controls.Panel)owner.SettingsBody).Children))
            {
                ((System.Windows.UIElement)item).AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, (Delegate)new System.Windows.Controls.TextChangedEventHandler(state.Input_Changed));
                ((System.Windows.UIElement)item).AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, (Delegate)new System.Windows.Controls.SelectionChangedEventHandler(state.Input_Changed));
                ((System.Windows.UIElement)item).AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent, (Delegate)new System.Windows.RoutedEventHandler(state.Input_Changed));
                ((System.Windows.UIElement)item).AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent, (Delegate)new System.Windows.RoutedEventHandler(state.Input_Changed));
                ((System.Windows.UIElement)item).AddHandler(System.Windows.Controls.Primitives.RangeBase.ValueChangedEvent, (Delegate)new System.Windows.RoutedPropertyChangedEventHandler<double>(state.Input_Changed));
            }
        }
    }
    private sealed partial class SettingsChangeState
    {
        /// <summary>
        /// Together with `original`, these form the attach-time snapshot kept for later comparison.
        /// </summary>
        public DependencyObject[] inputs;
        public object[] original;
        public SettingsChangeWatch watch;
    }
}
