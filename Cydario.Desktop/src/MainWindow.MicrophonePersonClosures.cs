/*
 * Nested helper classes give MainWindow's UI callbacks a place to keep their state, such as the
 * target person, user id or control references, and each holds the window and forwards work to it.
 * Most async void handlers pass their Task work to window.Safe with false rather than awaiting it
 * bare. The microphone check toggles on one button: starting it mutes and deafens any active voice
 * session, builds a MicrophoneMonitor from the selected devices and sliders, and polls it every
 * 100 ms. Device and most setting changes stop the check, while gain and volume changes are pushed
 * into the running monitor.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Concurrent;
using HtmlAgilityPack;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using Cydario.Core;
using Cydario.Core.Media;
using System.Security.Cryptography;
namespace Cydario.Desktop
{
	public partial class MainWindow : Window
	{
		private sealed partial class SocialPersonMenu
		{
			public SocialPerson person;

			internal async void RunClnSafely()
			{
				await window.Safe(cln, false);
			}

			internal async void CloseConversationSafely()
			{
				await window.Safe(CloseConversationAsync, false);
			}

			internal async void RunClkSafely()
			{
				await window.Safe(clk, false);
			}

			/// <summary>
			/// Asks the server to close the direct message channel. If that channel is the one on
			/// screen, the window moves to the friends view; otherwise it only refreshes the social
			/// lists.
			/// </summary>
			internal async Task CloseConversationAsync()
			{
				await window._server.MutateAsync("dms.close", new { channel = person.ChannelId });
				if (window._channelId == person.ChannelId)
				{
					await window.ShowFriendsAsync();
				}
				else
				{
					await window.RefreshSocialAsync();
				}
			}

			internal void CopyUserId()
			{
				Clipboard.SetText(person.UserId.ToString());
			}
		}

		/// <summary>
		/// Each action sends one fixed verb string for the same user id to ChangeSocialAsync.
		/// </summary>
		private sealed class PersonActions
		{
			public MainWindow window;

			public int id;

			internal void ConfirmRemove()
			{
				// RemoveAsync is handed to ConfirmAction as a callback rather than run here.
				window.ConfirmAction(Localization.T("删除好友"), Localization.F("确定将 {0} 从好友列表中移除？", window.UserName(id)), RemoveAsync);
			}

			internal Task RemoveAsync()
			{
				return window.ChangeSocialAsync(id, "remove");
			}

			internal async void Accept()
			{
				await window.Safe(AcceptAsync, false);
			}

			internal Task AcceptAsync()
			{
				return window.ChangeSocialAsync(id, "accept");
			}

			internal async void Decline()
			{
				await window.Safe(DeclineAsync, false);
			}

			internal Task DeclineAsync()
			{
				return window.ChangeSocialAsync(id, "decline");
			}

			internal async void Cancel()
			{
				await window.Safe(CancelAsync, false);
			}

			internal Task CancelAsync()
			{
				return window.ChangeSocialAsync(id, "cancel");
			}

			internal async void Unblock()
			{
				await window.Safe(UnblockAsync, false);
			}

			internal Task UnblockAsync()
			{
				return window.ChangeSocialAsync(id, "unblock");
			}

			internal async void Request()
			{
				await window.Safe(RequestAsync, false);
			}

			internal Task RequestAsync()
			{
				return window.ChangeSocialAsync(id, "request");
			}

			internal void ConfirmBlock()
			{
				window.ConfirmAction(Localization.T("屏蔽用户"), Localization.F("屏蔽 {0} 后，将移除好友关系并停止双方的私信发送。聊天记录会保留。", window.UserName(id)), BlockAsync);
			}

			internal Task BlockAsync()
			{
				return window.ChangeSocialAsync(id, "block");
			}
		}

		private sealed class SequenceLimit
		{
			public long through;

			/// <summary>
			/// The bound is inclusive: with through = 10, a sequence of 10 is included and 11 is
			/// not.
			/// </summary>
			internal bool Includes(long s)
			{
				return s <= through;
			}
		}

		private sealed class MicrophoneCheckControls
		{
			public MainWindow window;

			public ProgressBar meter;

			public Button start;

			public TextBlock status;

			/// <summary>
			/// Compared with the window's settings form generation after the mute await, to detect
			/// a form rebuilt in the meantime.
			/// </summary>
			public int generation;

			public ComboBox input;

			public ComboBox output;

			public Slider gain;

			public Slider volume;

			public CheckBox noise;

			public Slider noiseStrength;

			internal async void OnStartClick(object a, RoutedEventArgs b)
			{
				if (window._microphoneCheck != null)
				{
					window.StopMicrophoneCheck();
					meter.Value = 0.0;
					start.Content = Localization.T("麦克风测试");
					status.Text = Localization.T("测试已停止。");
					return;
				}
				start.IsEnabled = false;
				// Bumping the shared counter lets the check after the await spot a newer start and
				// drop this one.
				int checkGeneration = ++window._microphoneCheckGeneration;
				try
				{
					try
					{
						if (window._voice != null)
						{
							// Stores the voice session and the current mute and deafen flags in
							// window fields before forcing both to true.
							window._microphoneCheckVoice = window._voice;
							window._restoreMuted = window._muted;
							window._restoreDeafened = window._deafened;
							window._muted = true;
							window._deafened = true;
							await window.ApplyMuteAsync();
						}
						// Returning here creates no monitor, and the finally block still
						// re-enables the button.
						if (generation != window._settingsFormGeneration || checkGeneration != window._microphoneCheckGeneration)
						{
							return;
						}
						// A missing device selection passes a null id, and an indeterminate noise
						// box counts as off.
						window._microphoneCheck = new MicrophoneMonitor((input.SelectedItem as AudioDevice)?.Id, (output.SelectedItem as AudioDevice)?.Id, (float)gain.Value, (float)volume.Value, noise.IsChecked == true, (int)noiseStrength.Value);
						start.Content = Localization.T("停止测试");
						status.Text = Localization.T("正在本机回放，不会发送到频道。切换页面或关闭设置即停止。");
						window._microphoneCheckTimer = new System.Windows.Threading.DispatcherTimer
						{
							Interval = TimeSpan.FromMilliseconds(100.0)
						};
						window._microphoneCheckTimer.Tick += OnTick;
						window._microphoneCheckTimer.Start();
					}
					catch (Exception exception)
					{
						// Stops anything that was partly set up, such as the mute state or a
						// created monitor, before the failure is reported.
						window.StopMicrophoneCheck();
						status.Text = Localization.T("无法测试当前设备，请检查连接并刷新设备列表。");
						AppLog.Write("microphone-test", exception.Message);
					}
				}
				finally
				{
					start.IsEnabled = true;
				}
			}

			internal void OnTick(object a, EventArgs b)
			{
				// The level is clamped to 0..1, so a reading of 1.3 shows a full meter, and no
				// monitor shows 0.
				meter.Value = Math.Clamp(window._microphoneCheck?.Level ?? 0f, 0f, 1f);
				string error = window._microphoneCheck?.Error;
				// A non-null Error from the monitor ends the check and puts its message in the
				// status line.
				if (error != null)
				{
					window.StopMicrophoneCheck();
					start.Content = Localization.T("麦克风测试");
					status.Text = error;
				}
			}

			/// <summary>
			/// Unlike StopCheck, a device change leaves the status text unchanged.
			/// </summary>
			internal void OnDeviceChanged(object sender, SelectionChangedEventArgs e)
			{
				window.StopMicrophoneCheck();
				meter.Value = 0.0;
				start.Content = Localization.T("麦克风测试");
			}

			internal void StopCheck()
			{
				window.StopMicrophoneCheck();
				meter.Value = 0.0;
				start.Content = Localization.T("麦克风测试");
				status.Text = Localization.T("测试已停止。");
			}

			internal void OnSettingChanged(object a, RoutedEventArgs b)
			{
				StopCheck();
			}

			internal void OnSettingToggled(object a, RoutedEventArgs b)
			{
				StopCheck();
			}

			internal void OnSettingValueChanged(object a, RoutedPropertyChangedEventArgs<double> b)
			{
				StopCheck();
			}

			/// <summary>
			/// Gain is applied to the running monitor in place, without restarting the check.
			/// </summary>
			internal void OnGainChanged(object a, RoutedPropertyChangedEventArgs<double> b)
			{
				if (window._microphoneCheck != null)
				{
					window._microphoneCheck.InputGain = (float)gain.Value;
				}
			}

			internal void OnVolumeChanged(object a, RoutedPropertyChangedEventArgs<double> b)
			{
				if (window._microphoneCheck != null)
				{
					window._microphoneCheck.OutputVolume = (float)volume.Value;
				}
			}
		}

		private sealed partial class ThemeCardSet
		{
			public MainWindow window;

			public Dictionary<string, Border> cards;
		}
	}
}
