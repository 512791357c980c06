/*
 * Part of the main window that re-checks an open event form against the server, routes clicked app
 * links, runs a local microphone loopback test and opens linked messages or channels in a modal.
 * Each async path captures a generation or version counter before it awaits, and drops its result
 * if the form, test, server or navigation has moved on since. UI fields such as state, conflict,
 * save and place belong to the current settings form, and callbacks check that form's generation
 * before touching them.
 */
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Core.Media;
using Shapes = System.Windows.Shapes;
using Path = System.IO.Path;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{

	/// <summary>
	/// Opens a link clicked in a message or a link preview: app links in the app, anything else
	/// through the event-link fallback, which hands other origins to the external opener.
	/// </summary>
	internal Task OpenMessageUrlAsync(Uri uri)
	{
		// Checks run in a fixed order: voice, friend invite, community invite, message or channel,
		// then event links as the fallback. Voice links are handled before any origin check.
		if (VoiceLink.HasIntent(uri))
		{
			// Any user-info part in the URI rejects the link instead of opening it.
			if (uri.UserInfo.Length > 0)
			{
				Notice(Localization.T("语音频道链接无效或包含冲突参数。"), NoticeKind.Error);
				return Task.CompletedTask;
			}
			return OpenMemberVoiceUrlAsync(uri, _memberVoiceApi, null);
		}
		// Friend invites from another origin fall through to the later checks and end in the
		// event-link handler.
		if (InviteLink.HasFriendIntent(uri) && EventLink.SameOrigin(_settings.Server, uri))
		{
			if (!InviteLink.TryParseFriend(uri, out var friendCode))
				Notice(Localization.T("好友邀请链接无效。"), NoticeKind.Error);
			else
				ShowFriendInviteAcceptance(friendCode, null);
			return Task.CompletedTask;
		}
		// An invite carrying user info is rejected whatever its origin, before the same-origin
		// branch.
		if (InviteLink.HasIntent(uri) && uri.UserInfo.Length > 0)
		{
			Notice(Localization.T("邀请链接无效或包含冲突参数。"), NoticeKind.Error);
			return Task.CompletedTask;
		}
		if (InviteLink.HasIntent(uri) && EventLink.SameOrigin(_settings.Server, uri))
		{
			if (!InviteLink.TryParse(uri, out var inviteCode))
			{
				Notice(Localization.T("邀请链接无效或包含冲突参数。"), NoticeKind.Error);
				return Task.CompletedTask;
			}
			ShowJoinCommunity(null, inviteCode, null, false);
			return Task.CompletedTask;
		}
		if (MessageLink.HasIntent(uri) && MessageLink.MatchesServer(_settings.Server, uri))
		{
			// A full message link is tried first. If that fails, a channel-only link is tried, and
			// the error text depends on whether the URI had message intent.
			if (MessageLink.TryParse(uri, out int channelId, out int messageId))
				return OpenRecoverableMessageLinkAsync(channelId, messageId, null);
			if (MessageLink.TryParseChannel(uri, out channelId))
				return OpenTextChannelLinkAsync(channelId, null);
			Notice(MessageLink.HasMessageIntent(uri) ? Localization.T("消息链接无效。") : Localization.T("频道链接无效。"), NoticeKind.Error);
			return Task.CompletedTask;
		}
		return OpenEventLinkAsync(uri, _eventLinkApi, null);
	}

	/// <summary>
	/// Wires the settings controls to one shared test. Start toggles it, device and noise changes
	/// stop it, and gain and volume are pushed live to a running monitor.
	/// </summary>
	private void WireMicrophoneCheck(int generation, ProgressBar meter, Button start, TextBlock status, ComboBox input, ComboBox output, Slider gain, Slider volume, CheckBox noise, Slider noiseStrength)
	{
		void StopCheck()
		{
			StopMicrophoneCheck();
			meter.Value = 0;
			start.Content = Localization.T("麦克风测试");
			status.Text = Localization.T("测试已停止。");
		}

		start.Click += async (_, _) =>
		{
			if (_microphoneCheck != null)
			{
				StopMicrophoneCheck();
				meter.Value = 0;
				start.Content = Localization.T("麦克风测试");
				status.Text = Localization.T("测试已停止。");
				return;
			}
			start.IsEnabled = false;
			// A new start number, checked after the await at 201, drops this start if the form was
			// replaced or another start began while muting.
			var checkGeneration = ++_microphoneCheckGeneration;
			try
			{
				// While in voice, the user is muted and deafened for the test. The previous flags
				// and the voice session are recorded in the restore fields first.
				if (_voice != null)
				{
					_microphoneCheckVoice = _voice;
					_restoreMuted = _muted;
					_restoreDeafened = _deafened;
					_muted = true;
					_deafened = true;
					await ApplyMuteAsync();
				}
				if (generation != _settingsFormGeneration || checkGeneration != _microphoneCheckGeneration) return;
				_microphoneCheck = new MicrophoneMonitor(
					(input.SelectedItem as AudioDevice)?.Id,
					(output.SelectedItem as AudioDevice)?.Id,
					(float)gain.Value,
					(float)volume.Value,
					noise.IsChecked == true,
					(int)noiseStrength.Value);
				start.Content = Localization.T("停止测试");
				status.Text = Localization.T("正在本机回放，不会发送到频道。切换页面或关闭设置即停止。");
				// Polled every 100 ms. The level is clamped to 0..1, and a monitor error stops the
				// test and shows the error as the status.
				_microphoneCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
				_microphoneCheckTimer.Tick += (_, _) =>
				{
					meter.Value = Math.Clamp(_microphoneCheck?.Level ?? 0f, 0f, 1f);
					var error = _microphoneCheck?.Error;
					if (error != null)
					{
						StopMicrophoneCheck();
						start.Content = Localization.T("麦克风测试");
						status.Text = error;
					}
				};
				_microphoneCheckTimer.Start();
			}
			catch (Exception ex)
			{
				StopMicrophoneCheck();
				status.Text = Localization.T("无法测试当前设备，请检查连接并刷新设备列表。");
				AppLog.Write("microphone-test", ex.Message);
			}
			finally
			{
				// Runs even on the early return at 201, so the button is never left disabled.
				start.IsEnabled = true;
			}
		};

		// A device change stops the test but leaves the status text as it is, unlike StopCheck.
		SelectionChangedEventHandler deviceChanged = (_, _) =>
		{
			StopMicrophoneCheck();
			meter.Value = 0;
			start.Content = Localization.T("麦克风测试");
		};
		input.SelectionChanged += deviceChanged;
		output.SelectionChanged += deviceChanged;
		noise.Checked += (_, _) => StopCheck();
		noise.Unchecked += (_, _) => StopCheck();
		noiseStrength.ValueChanged += (_, _) => StopCheck();
		gain.ValueChanged += (_, _) =>
		{
			if (_microphoneCheck != null) _microphoneCheck.InputGain = (float)gain.Value;
		};
		volume.ValueChanged += (_, _) =>
		{
			if (_microphoneCheck != null) _microphoneCheck.OutputVolume = (float)volume.Value;
		};
	}

	/// <summary>
	/// Opens a shared message or channel link in its own modal, where OpenMessageLinkModalAsync
	/// checks access and offers a retry.
	/// </summary>
	private Task OpenRecoverableMessageLinkAsync(int channelId, int? messageId, Func<bool>? stillCurrent = null)
	{
		if (stillCurrent?.Invoke() == false) return Task.CompletedTask;
		var panel = OpenModal(Localization.T(messageId is not null ? "打开消息链接" : "打开频道链接"), 460, true);
		return OpenMessageLinkModalAsync(CaptureSurfaceContext(), panel, channelId, messageId, stillCurrent);
	}

	/// <summary>
	/// Opens a link inside a modal. StillCurrent is true only while the modal is open and the
	/// server, channel, load generation and social navigation generation all match their values at
	/// open, plus the caller's optional check.
	/// </summary>
	private Task OpenMessageLinkModalAsync(SurfaceContext scope, StackPanel panel, int channelId, int? messageId, Func<bool>? stillCurrent)
	{
		var server = _settings.Server;
		var channelAtOpen = _channelId;
		var loadAtOpen = _loadGeneration;
		var navigationAtOpen = _socialNavigationGeneration;
		// Guards against overlapping runs from repeated retry clicks.
		var busy = false;

		bool StillCurrent() =>
			scope.ModalCurrent(this)
			&& server == _settings.Server
			&& _channelId == channelAtOpen
			&& _loadGeneration == loadAtOpen
			&& _socialNavigationGeneration == navigationAtOpen
			&& (stillCurrent?.Invoke() ?? true);

		async Task OpenAsync()
		{
			if (busy || !StillCurrent()) return;
			busy = true;
			panel.Children.Clear();
			UiKit.Label(panel, Localization.T("正在打开链接…"));
			try
			{
				if (messageId is int message)
				{
					// A revoked channel triggers one structure refresh before the exact message is
					// opened.
					if (MessageChannelRevoked(channelId))
					{
						await RefreshLinkedChannelStructureAsync(StillCurrent);
						if (!StillCurrent()) return;
					}
					await OpenExactMessageAsync(channelId, message, StillCurrent, true);
				}
				else
				{
					if (!CanOpenTextChannelLink(channelId))
					{
						await RefreshLinkedChannelStructureAsync(StillCurrent);
						if (!StillCurrent()) return;
					}
					if (CanOpenTextChannelLink(channelId))
					{
						// committing is true whenever navigation starts, so during navigation the
						// guard becomes SameSession plus channel access, not the full open-time
						// snapshot.
						var committing = StillCurrent();
						if (committing)
							await NavigateToMessageAsync(channelId, null,
								() => (committing ? scope.SameSession(this) : StillCurrent()) && CanOpenTextChannelLink(channelId));
					}
					else if (_allChannels.Any(row => Json.Int(row["id"], 0) == channelId))
					{
						throw new RpcException("", "FORBIDDEN");
					}
					else
					{
						throw new RpcException("", "NOT_FOUND");
					}
				}
				if (StillCurrent()) CloseModal();
			}
			catch (Exception ex)
			{
				if (!StillCurrent()) return;
				panel.Children.Clear();
				// These four codes show the formatted error with no retry. Any other failure shows
				// a generic message and a retry button that reruns OpenAsync.
				var retryable = !(ex is RpcException { Code: "NOT_FOUND" or "FORBIDDEN" or "UNAUTHORIZED" or "BAD_REQUEST" });
				UiKit.Label(panel, retryable ? Localization.T("暂时无法打开链接，请重试。") : UserError.Format(ex));
				if (retryable) UiKit.Button(panel, Localization.T("重试"), OpenAsync, false);
			}
			finally
			{
				busy = false;
			}
		}

		return OpenAsync();
	}
}
