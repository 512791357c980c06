/*
 * Handles four areas of the main window: timed notification mutes, the platform-wide admin
 * settings panel, message polls and the tabbed user settings overlay. Mute state lives in the
 * `_notificationMutes` JSON object, which drives navigation badges and the mute context menus.
 * Edits to it go through a revision-checked cloud save and are applied only once the server
 * returns the stored preference. Poll cards refresh when they load, and after a short debounce
 * when their data changes; the voter drawer pages through results and checks each page. Most async
 * handlers capture the account, server or drawer generation first and drop their result if that
 * has changed by the time the await returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
	/// <summary>
	/// When no community is given, the channel is looked up in `_allChannels` first: a DM resolves
	/// to community 0 and any other channel to its `communityId`. Channels missing there fall back
	/// to `_vm.Channels`, and to 0 if still unknown. The mute check then compares against the
	/// current Unix time in milliseconds.
	/// </summary>
	private bool IsChannelNotificationMuted(int channelId, int? communityId = null)
	{
		if (communityId is null)
		{
			var channel = _allChannels.FirstOrDefault(c => Json.Int(c["id"], 0) == channelId);
			communityId = channel is not null && Json.Bool(channel["isDm"], false)
				? 0
				: channel is not null
					? Json.Int(channel["communityId"], 0)
					: _vm.Channels.FirstOrDefault(c => c.Id == channelId)?.CommunityId ?? 0;
		}
		return NotificationMutes.Muted(_notificationMutes, channelId, communityId.Value, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
	}

	/// <summary>
	/// A channel in `_settings.MutedChannels` always shows 0. A timed-muted channel shows only its
	/// mention count, so 5 unread with 1 mention shows 1. Otherwise it shows the unread count,
	/// using `fallback` when the channel has no entry; `fallback` is not used for mentions, which
	/// default to 0.
	/// </summary>
	private int NavigationUnreadCount(int channelId, int fallback = 0) =>
		_settings.MutedChannels.Contains(channelId)
			? 0
			: !IsChannelNotificationMuted(channelId)
				? _unread.GetValueOrDefault(channelId, fallback)
				: _mentions.GetValueOrDefault(channelId);

	/// <summary>
	/// A manual unread mark makes the channel count as unread even when its count is 0.
	/// </summary>
	private bool HasNavigationUnread(int channelId) =>
		_readState.IsManual(channelId) || NavigationUnreadCount(channelId) > 0;

	/// <summary>
	/// The next expiry is recomputed before redrawing, so the badges and social rows reflect mutes
	/// that have just lapsed.
	/// </summary>
	private void RefreshNotificationMutes()
	{
		_nextNotificationMuteExpiry = NotificationMutes.NextExpiry(_notificationMutes, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
		RefreshNavigationBadges();
		RefreshSocialRows();
	}

	private void TickNotificationMutes()
	{
		// This check is cheap enough to call repeatedly. A value of 0 or below skips it, and once
		// a refresh runs, the stored expiry moves on to the next pending one.
		if (_nextNotificationMuteExpiry > 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= _nextNotificationMuteExpiry)
			RefreshNotificationMutes();
	}

	/// <summary>
	/// The active state is read from this exact key only. A channel that is silenced through its
	/// server's mute changes only the header and tooltip, and still offers durations for its own
	/// mute. `stillCurrent` lets the caller add its own staleness check on top of the surface
	/// check.
	/// </summary>
	private void AddNotificationMuteMenu(ContextMenu menu, int id, bool channel, NotificationMuteApi? offlineApi = null, Func<bool>? stillCurrent = null)
	{
		var key = NotificationMutes.Key(id, channel);
		var active = NotificationMutes.Active(_notificationMutes, key, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
		var item = new MenuItem
		{
			Header = active ? Localization.T("静音中 · 更改时长") : Localization.T("暂时静音"),
			ToolTip = Localization.T("普通消息不提醒，提及你时仍会通知；到期后恢复原设置。")
		};
		// Uses the same condition that `SaveNotificationMuteAsync` enforces, so a disabled item
		// matches a save that would be refused.
		item.IsEnabled = SupportsServerFeature("notificationMutes") || _cloudPreferenceVersions.ContainsKey("notificationMutes");
		if (!item.IsEnabled)
			item.ToolTip = Localization.T("当前服务器尚不支持同步定时静音。");
		if (channel && !active)
		{
			var inherited = IsChannelNotificationMuted(id);
			if (inherited)
			{
				item.Header = Localization.T("继承服务器静音");
				item.ToolTip = Localization.T("此频道正受服务器静音影响，可在服务器菜单取消。提及提醒仍遵循原设置。");
			}
		}
		// A null duration stores a mute with no expiry, which lasts until it is cleared by hand.
		var duration = new (string Text, int? Minutes)[]
		{
			(Localization.T("15 分钟"), 15),
			(Localization.T("1 小时"), 60),
			(Localization.T("8 小时"), 480),
			(Localization.T("24 小时"), 60 * 24),
			(Localization.T("直到手动关闭"), null)
		};
		// Captured when the menu is built, so a click after an account or server switch does
		// nothing.
		var context = CaptureSurfaceContext();
		var generation = _cloudAccountGeneration;
		var server = _settings.Server;
		foreach (var (text, minutes) in duration)
		{
			var option = new MenuItem { Header = text };
			option.Click += async (_, _) =>
			{
				if ((stillCurrent is null || stillCurrent()) && IsSurfaceCurrent(context, generation, server))
					await Safe(() => SaveNotificationMuteAsync(key, minutes is null ? null : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + minutes.Value * 60000L, false, offlineApi));
			};
			item.Items.Add(option);
		}
		// Clearing is offered only for an existing mute, and it removes the key rather than
		// storing null.
		if (active)
		{
			item.Items.Add(new Separator());
			var clear = new MenuItem { Header = Localization.T("取消此处静音") };
			clear.Click += async (_, _) =>
			{
				if ((stillCurrent is null || stillCurrent()) && IsSurfaceCurrent(context, generation, server))
					await Safe(() => SaveNotificationMuteAsync(key, null, true, offlineApi));
			};
			item.Items.Add(clear);
		}
		menu.Items.Add(item);
	}

	/// <summary>
	/// Refuses with an `InvalidOperationException` when there is no connection or offline API, when
	/// cloud sync is not ready, when the feature is unavailable, when another cloud save is
	/// running, or when the preference has an unresolved conflict. Edits go to a copy that is sent
	/// with the last known revision. Local state changes only through `ApplyCloudUserData`, after
	/// the server confirms. Any exception that arrives after the surface has changed is swallowed.
	/// </summary>
	private async Task SaveNotificationMuteAsync(string key, long? until, bool clear, NotificationMuteApi? offlineApi = null)
	{
		var connection = _server;
		if ((offlineApi is null && connection?.Connected != true) || !_cloudReady)
			throw new InvalidOperationException(Localization.T("账号同步尚未就绪，请稍后重试。"));
		bool advertised = SupportsServerFeature("notificationMutes");
		if (!advertised && !_cloudPreferenceVersions.ContainsKey("notificationMutes"))
			throw new InvalidOperationException(Localization.T("当前服务器尚不支持同步定时静音，请更新服务器。"));
		if (_cloudSaving)
			throw new InvalidOperationException(Localization.T("账号设置正在同步，请稍后重试。"));
		if (_cloudPreferenceConflicts.Contains("notificationMutes"))
			throw new InvalidOperationException(Localization.T("静音设置存在同步冲突，请先在账号同步中选择版本。"));
		var version = _cloudPreferenceVersions.GetValueOrDefault("notificationMutes");
		// Works on a deep copy, so `_notificationMutes` stays untouched if the save fails.
		var value = _notificationMutes.DeepClone().AsObject();
		if (clear) value.Remove(key);
		else value[key] = until.HasValue ? JsonValue.Create(until.Value) : null;
		var context = CaptureSurfaceContext();
		var generation = _cloudAccountGeneration;
		var server = _settings.Server;
		// The token from `BeginCloudSave` is always handed back to `CompleteCloudSave` in the
		// finally block, even on early return or throw.
		var saving = BeginCloudSave();
		try
		{
			var saveParameters = new JsonObject
			{
				["key"] = "notificationMutes",
				["value"] = value,
				["expectedRevision"] = version
			};
			// An offline API, when given, replaces the live connection for both saving and
			// re-reading.
			var saveTask = offlineApi?.Save(saveParameters)
				?? connection!.MutateAsync("userData.savePreference", saveParameters);
			// The response is cloned because a `JsonNode` can have only one parent, and it is
			// about to be put inside a new array.
			var updated = (await saveTask)?.DeepClone();
			if (!IsSurfaceCurrent(context, generation, server)) return;
			if (updated is null)
				throw new InvalidOperationException(Localization.T("服务器未确认静音设置，请重试。"));
			// The single preference is wrapped in the same shape as a full user-data payload, so
			// it reuses that apply path.
			ApplyCloudUserData(new JsonObject { ["preferences"] = new JsonArray(updated) });
			Notice(clear ? Localization.T("已同步取消此处静音。") : Localization.T("静音设置已同步，提及提醒仍遵循原设置。"));
		}
		catch (RpcException ex) when (ex.Code == "CONFLICT")
		{
			// On a revision conflict the whole user data is re-read and applied, then an error is
			// thrown. The user's next attempt therefore carries the fresh revision.
			if (!IsSurfaceCurrent(context, generation, server)) return;
			JsonNode? data;
			try
			{
				var getTask = offlineApi?.Get()
					?? connection!.QueryAsync("userData.get");
				data = await getTask;
			}
			catch (Exception) when (!IsSurfaceCurrent(context, generation, server))
			{
				// A failed re-read is silent only when the surface has already changed; otherwise
				// it propagates.
				return;
			}
			if (!IsSurfaceCurrent(context, generation, server)) return;
			if (data is null)
				throw new InvalidOperationException(Localization.T("服务器未确认静音设置，请重试。"));
			ApplyCloudUserData(data);
			throw new InvalidOperationException(Localization.T("静音设置已在其他设备更改，已刷新，请重试。"), ex);
		}
		catch (RpcException ex) when (ex.Code is "BAD_REQUEST" or "NOT_FOUND")
		{
			if (!IsSurfaceCurrent(context, generation, server)) return;
			throw new InvalidOperationException(Localization.T("当前服务器尚不支持同步静音，请更新服务器后重试。"), ex);
		}
		catch (Exception) when (!IsSurfaceCurrent(context, generation, server))
		{
		}
		finally
		{
			CompleteCloudSave(saving);
		}
	}

	/// <summary>
	/// The current `_server` is captured at creation, so this client keeps using that connection
	/// even after a reconnect replaces the field.
	/// </summary>
	private ManagementApi ManagementClient()
	{
		var connection = _server;
		return new(
			(route, input) => connection!.QueryAsync(route, input),
			(route, input) => connection!.MutateAsync(route, input),
			RefreshStructureAsync);
	}


	private void InvalidatePollAccess()
	{
		// Only cards that are currently loaded are invalidated; unloaded cards are skipped.
		foreach (var card in VisualDescendants(Workspace).OfType<NativePollCard>().Where(card => card.IsLoaded))
			card.InvalidateAccess();
	}

	private async Task RefreshLoadedPollAccessAsync()
	{
		// The matching cards are copied with `ToArray` before any refresh starts, then all of them
		// are refreshed in parallel.
		await Task.WhenAll(VisualDescendants(Workspace).OfType<NativePollCard>().Where(card =>
			card.IsLoaded && card.DataContext is MessageItem message && message.HasPoll).ToArray()
			.Select(card => RefreshPollCardAsync(card)));
	}

	/// <summary>
	/// The gate serializes access to the shared read budget. `TakeOrDelay` returns 0 when a read
	/// may proceed, or a wait in milliseconds, after which the loop asks again. The session is
	/// checked before each attempt and again just before the read, so a stale caller throws and
	/// never reads.
	/// </summary>
	private async Task<JsonNode?> SchedulePollReadAsync(Func<bool> current, Func<Task<JsonNode?>> read)
	{
		while (true)
		{
			if (!current()) throw new InvalidOperationException(Localization.T("当前会话已变化。"));
			await _pollReadGate.WaitAsync();
			int delay;
			try { delay = _pollReadBudget.TakeOrDelay(Environment.TickCount64); }
			finally { _pollReadGate.Release(); }
			if (delay == 0) break;
			await Task.Delay(delay);
		}
		if (!current()) throw new InvalidOperationException(Localization.T("当前会话已变化。"));
		return await read();
	}

	/// <summary>
	/// Requires the server feature, a positive id, a channel that has not been revoked and send and
	/// poll permissions. Voice channels are excluded unless they are DMs.
	/// </summary>
	private bool CanCreatePoll(int channelId) => SupportsServerFeature("messagePolls") &&
		channelId > 0 && !MessageChannelRevoked(channelId)
		&& CanPlatform("SEND_MESSAGES") && ChannelAllows(channelId, "SEND_MESSAGES")
		&& ChannelAllows(channelId, "CREATE_POLLS")
		&& !_allChannels.Any(c => Json.Int(c["id"], 0) == channelId
			&& Json.Str(c["type"], "") == "VOICE" && !Json.Bool(c["isDm"], false));

	private void OpenPollComposer(int? parentMessageId = null, int? targetChannel = null)
	{
		var channel = targetChannel ?? _channelId;
		var account = _ownId;
		// With a parent message the main composer's reply is ignored; the thread scope supplies
		// the reply instead.
		var replyId = parentMessageId.HasValue ? (int?)null : _replyId;
		if (_server?.Connected != true || _reconnecting)
		{
			Notice(Localization.T("尚未连接服务器。"), NoticeKind.Error);
			return;
		}
		// Without a parent message, channels listed in `_vm.Channels` are refused, and the user is
		// told to open a discussion first.
		if (parentMessageId is null && _vm.Channels.Any(item => item.Id == channel))
		{
			Notice(Localization.T("请先打开一个讨论，再在讨论中创建投票。"));
			return;
		}
		// The thread scope applies when a parent is given, or when the current scope is private
		// and belongs to this channel.
		var threadScope = parentMessageId is not null || (_threadReadScope is not null &&
		    _threadReadScope.Private && _threadReadScope.Channel == channel)
		    ? _threadReadScope : null;
		int? activeReplyId = threadScope is null ? replyId : threadScope.ReplyDraft.ReplyId;
		bool? replyMention = activeReplyId.HasValue && SupportsServerFeature("replyMention") ?
		    (threadScope is null ? _replyMention : threadScope.ReplyDraft.ReplyMention) : (bool?)null;
		// Channel 12 with no parent gives "poll:12:"; with parent 7 it gives "poll:12:7".
		var key = $"poll:{channel}:{parentMessageId}";
		var destination = (Channel: channel, ParentMessageId: parentMessageId);
		if (!_pendingPollSends.TryGetValue(destination, out var queued))
			queued = null;
		// A queued unsent poll for the same destination takes over the reply target and mention
		// flag, and pre-fills the editor.
		if (queued is not null)
		{
			activeReplyId = queued["replyToMessageId"]?.GetValue<int>();
			replyMention = queued["replyMention"]?.GetValue<bool>();
		}
		var token = _token;
		var server = _settings.Server;
		ShowPollEditor(async input =>
		{
			try
			{
				await SendPollAsync(channel, input, key, new JsonArray(), parentMessageId, activeReplyId, account: account, threadScope: threadScope);
				// The reply is cleared and the thread hidden only if the user is still on the same
				// scope, channel and reply as when the poll was sent.
				if ((_threadReadScope is null || ReferenceEquals(_threadReadScope, threadScope!)) && _channelId == channel && _replyId == activeReplyId)
				{
					CancelComposerContext();
					HideThread();
				}
			}
			catch (Exception) when (!ReferenceEquals(_token, token) || _settings.Server != server) { }
		}, () => _token == token && _settings.Server == server,
			activeReplyId.HasValue ? () => JumpToMessageAsync(channel, activeReplyId.Value) : null, channel, activeReplyId, true, threadScope is not null,
			threadScope?.ReplyDraft.ReplyMissing ?? _composerReplyMissing, queued?["poll"] as JsonObject);
		if (threadScope is not null)
		{
			// Reopens the composer for the same parent message in the channel that was previously
			// shown.
			_restoreThreadPollEditor = (previous, _) => OpenPollComposer(parentMessageId, previous.Channel);
			var close = _modalClosed;
			// Chains the existing close handler rather than replacing it, and drops the restore
			// hook when the modal closes.
			_modalClosed = () =>
			{
				_restoreThreadPollEditor = null;
				close?.Invoke();
			};
		}
	}

	/// <summary>Closes the drawer while it shows a thread.</summary>
	private void HideThread()
	{
		if (_drawerMode == "thread") CloseDrawer();
	}

	/// <summary>
	/// The poll editor modal (PollEditor): the reply it answers, with a jump to it and, once that
	/// message is gone, its removal; the question, 2 to 10 answers each with an optional emoji,
	/// multiple choice and the duration; publish and cancel. A pending poll (sent before with no
	/// confirmed result) fills the form, which stays locked so the retry sends it unchanged. While
	/// open the editor follows permission changes, lost access and the deletion of the reply.
	/// </summary>
	private void ShowPollEditor(Func<JsonObject, Task> submit, Func<bool> allowed, Func<Task>? openReply, int channel, int? replyId,
		bool trackSendConfirmation, bool thread, bool replyMissing, JsonObject? pending)
	{
		var body = OpenModal(Localization.T("创建投票"), 520, thread);
		var editor = new PollEditor
		{
			window = this, host = _modalHost!, submit = submit, allowed = allowed, replyChannel = channel, replyId = replyId,
			trackSendConfirmation = trackSendConfirmation, pendingPoll = pending, rows = new(), panel = new StackPanel(),
			options = new StackPanel(), accessStatus = UiKit.Text("", 12, "#F0B232", false), error = UiKit.Text("", 12, "#F23F43", false),
			actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) }
		};
		editor.accessStatus.Visibility = Visibility.Collapsed;
		body.Children.Add(editor.accessStatus);
		if (replyId is int reply)
		{
			var quote = new WrapPanel();
			body.Children.Add(quote);
			if (openReply is not null) UiKit.Button(quote, Localization.T("跳转到消息"), openReply);
			editor.removeReply = UiKit.Button(quote, Localization.T("移除失效引用"), editor.RemoveUnavailableReplyAsync);
			editor.removeReply.Visibility = replyMissing ? Visibility.Visible : Visibility.Collapsed;
			if (replyMissing) editor.error.Text = Localization.T("要回复的消息已删除，填写内容已保留。");
			// The quote is dropped where the poll was composed, so SendPollAsync no longer sends it.
			editor.removeUnavailableReply = () =>
			{
				if (!thread)
				{
					if (_replyId == reply) CancelComposerContext();
				}
				else if (_threadReadScope is { } scope && scope.ReplyDraft.ReplyId == reply)
				{
					scope.ReplyDraft = scope.ReplyDraft with { ReplyId = null, ReplyMention = true, ReplyLabel = "", ReplyMissing = false };
					StoreThreadReplyQuote(scope);
					RenderThreadReplyQuote(scope);
					RefreshThreadReplyAccess();
				}
			};
		}
		body.Children.Add(editor.panel);
		editor.question = UiKit.Input(editor.panel, Localization.T("投票问题"), "", 300);
		editor.panel.Children.Add(editor.options);
		editor.add = UiKit.Button(editor.panel, Localization.T("添加答案"), (Action?)null);
		editor.add.Click += editor.OnAddClick;
		editor.multiple = UiKit.Toggle(editor.panel, Localization.T("允许多选"));
		var durations = new List<PollDuration>
		{
			new(60, Localization.T("1 小时")), new(240, Localization.T("4 小时")), new(480, Localization.T("8 小时")),
			new(1440, Localization.T("24 小时")), new(4320, Localization.T("3 天")), new(10080, Localization.T("7 天"))
		};
		editor.duration = UiKit.Select(editor.panel, Localization.T("投票时长"), durations, durations[3]);
		if (pending is not null)
		{
			editor.question.Text = Json.Str(pending["question"]);
			foreach (var option in Json.Arr(pending["options"]))
			{
				editor.AddAnswer();
				editor.rows[^1].answer.Text = Json.Str(option?["text"]);
				editor.rows[^1].emoji.Text = Json.Str(option?["emoji"]);
			}
			editor.multiple.IsChecked = Json.Bool(pending["allowMultiple"]);
			editor.duration.SelectedItem = durations.FirstOrDefault(editor.MatchesPendingDuration);
			editor.panel.IsEnabled = false;
			editor.error.Text = Localization.T("发布结果尚未确认，请原样重试。");
		}
		else
		{
			editor.AddAnswer();
			editor.AddAnswer();
			editor.question.Focus();
		}
		body.Children.Add(editor.error);
		body.Children.Add(editor.actions);
		UiKit.Button(editor.actions, Localization.T("取消"), editor.CancelAsync);
		editor.publish = UiKit.Button(editor.actions, pending is not null ? Localization.T("重试并确认") : Localization.T("发布投票"),
			() => Safe(editor.PublishAsync, false), true);
		editor.previousClose = _modalClosed;
		_modalClosed = editor.OnClose;
		_refreshPollEditorAccess = editor.RefreshAccess;
		MessageChannelPermissionsChanged += editor.OnPermissionsChanged;
		MessageChannelAccessLost += editor.OnAccessLost;
		_messageChanges.Changed += editor.OnMessageChanged;
		editor.host.Unloaded += editor.OnUnloaded;
		editor.RefreshAccess();
	}

	/// <summary>
	/// Sends a poll through messages.send (CaptureReplySender) as a message with empty content, the
	/// given files and the poll body PollDraft.Create built, under the parent message when it goes
	/// to a thread, and answering the reply while that is still quoted. The request is kept per
	/// destination until it succeeds or the server rejects the poll, so an unconfirmed poll reopens
	/// in the editor and is sent again unchanged under the same clientMessageId.
	/// </summary>
	private async Task SendPollAsync(int channel, JsonObject poll, string key, JsonArray files, int? parentMessageId, int? replyId,
		int account = 0, ThreadReadScope? threadScope = null)
	{
		if (_ownId != account || _server?.Connected != true) throw new InvalidOperationException(Localization.T("当前会话已变化。"));
		var send = CaptureReplySender(_server);
		var destination = (channel, parentMessageId);
		if (!_pendingPollSends.TryGetValue(destination, out var request) || !JsonNode.DeepEquals(request["poll"], poll))
		{
			var quote = threadScope?.ReplyDraft ?? new ComposerDraft { ReplyId = _replyId, ReplyMention = _replyMention };
			request = new JsonObject { ["channelId"] = channel, ["content"] = "", ["files"] = files, ["poll"] = poll.DeepClone() };
			if (parentMessageId is int parent) request["parentMessageId"] = parent;
			if (replyId is int reply && quote.ReplyId == reply) AddReplyMentionRequest(request, quote);
			_pendingPollSends[destination] = request;
		}
		var clientMessageId = _sendAttempts.Identify(key, request);
		request["clientMessageId"] = clientMessageId;
		try { await send(request); }
		catch (RpcException error) when (error.PollSendRejected)
		{
			_pendingPollSends.Remove(destination);
			_sendAttempts.Complete(key, clientMessageId);
			throw;
		}
		_pendingPollSends.Remove(destination);
		_sendAttempts.Complete(key, clientMessageId);
	}


	private async void PollCard_Loaded(object sender, RoutedEventArgs e)
	{
		if (sender is not NativePollCard card) return;
		var slot = _pollRefreshSlots.GetOrCreateValue(card);
		// Bumping the version cancels any debounced refresh still waiting from a data change.
		slot.Version++;
		slot.Scheduled = false;
		await RefreshPollCardAsync(card);
	}

	private async void PollCard_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		if (sender is not NativePollCard card || !card.IsLoaded ||
			card.DataContext is not MessageItem message || !message.HasPoll) return;
		var slot = _pollRefreshSlots.GetOrCreateValue(card);
		// A card that now shows a different message refreshes at once.
		if (!(card.Tag is int cardMessageId) || cardMessageId != message.Id)
		{
			slot.Version++;
			slot.Scheduled = false;
			await RefreshPollCardAsync(card);
			return;
		}
		// For the same message, the summary updates at once. A full refresh follows 450 ms after
		// the first of a burst of changes; later changes in that window return early. A load or a
		// message switch bumps the version and cancels the wait.
		card.UpdateSummary(message.Data["poll"]);
		if (slot.Scheduled) return;
		slot.Scheduled = true;
		var version = ++slot.Version;
		await Task.Delay(450);
		if (slot.Version != version) return;
		slot.Scheduled = false;
		if (card.IsLoaded) await RefreshPollCardAsync(card);
	}

	private async Task RefreshPollCardAsync(NativePollCard card)
	{
		if (card.DataContext is not MessageItem message || !message.HasPoll) return;
		var connection = _server!;
		var account = _ownId;
		var channel = _channelId;
		// `sameMessage` tells the card whether this is a re-render of the message it already
		// shows. `Tag` is then set for the next comparison.
		var sameMessage = card.Tag is int renderedMessageId && renderedMessageId == message.Id;
		card.Tag = message.Id;
		await card.InitializeAsync(message.Data["poll"], async () =>
		{
			try { return await connection.QueryAsync("messages.getPoll", new JsonObject { ["id"] = message.Id }); }
			catch (Exception ex) { if (_ownId == account && _channelId == channel) Notice(ex.Message); throw; }
		}, (selected, rankings) =>
		{
			// After a switch, vote and close resolve to null without calling the server.
			if (_ownId != account || _channelId != channel) return Task.FromResult((JsonNode?)null);
			return _server!.MutateAsync("messages.votePoll", new JsonObject
			{
				["id"] = message.Id,
				["selectedOptionIds"] = new JsonArray(selected.Select(id => JsonValue.Create(id)).ToArray()),
				["rankings"] = new JsonArray(rankings.Select(id => JsonValue.Create(id)).ToArray()),
				["idempotencyKey"] = Guid.NewGuid().ToString("N")
			});
		}, () =>
		{
			if (_ownId != account || _channelId != channel) return Task.FromResult((JsonNode?)null);
			return _server!.MutateAsync("messages.closePoll", new JsonObject { ["id"] = message.Id });
		}, optionId => _ownId == account && _channelId == channel
			? ShowPollVotersAsync(message.Id, optionId) : Task.CompletedTask, sameMessage);
	}

	sealed class PollEditor
	{
		/// <summary>
		/// Each row holds its panel and its two inputs. AddAnswer caps the rows at 10, and
		/// RemoveAnswerHandler keeps at least 2.
		/// </summary>
		public List<(StackPanel row, TextBox answer, TextBox emoji)> rows; public StackPanel options; public Button add;
		/// <summary>
		/// Holds a poll whose send result is unconfirmed. While it is set, PublishAsync resends it
		/// as-is instead of rebuilding it from the form.
		/// </summary>
		public JsonObject? pendingPoll;
		/// <summary>
		/// livePermissionDenied comes from pushed permission updates, and allowed is the
		/// caller-supplied check. CanPublish needs both to pass.
		/// </summary>
		public bool livePermissionDenied; public Func<bool> allowed;
		public MainWindow window; public Border host; public TextBlock accessStatus; public Button publish;
		public bool sending; public Button removeReply; public int? replyChannel;
		public bool publishAttempted; public Action removeUnavailableReply; public bool replyRemoved; public TextBlock error;
		public int? replyId; public bool replyDeleted;
		public TextBox question; public CheckBox multiple; public ComboBox duration;
		public bool trackSendConfirmation; public StackPanel panel; public WrapPanel actions;
		public Func<JsonObject, Task> submit;
		public Action previousClose;
		public PollEditor()
		{
		}
		internal void AddAnswer()
		{
			if (rows.Count >= 10)
				return;
			var stack = new StackPanel
			{
				Margin = new Thickness(0, 10, 0, 0)
			};
			// The handler holds the new panel so removal can find the row by reference.
			var removal = new RemoveAnswerHandler { editor = this, row = stack };
			options.Children.Add(stack);
			var answer = UiKit.Input(stack, Localization.T("答案"));
			answer.Tag = "poll-answer";
			var loweredFields = new DockPanel { Margin = new Thickness(0, 5, 0, 0) };
			stack.Children.Add(loweredFields);
			var emoji = new TextBox { Width = 110, MinHeight = 32, MaxLength = 64, ToolTip = Localization.T("表情（可选）"), Tag = "poll-emoji" };
			AutomationProperties.SetName(emoji, Localization.T("表情（可选）"));
			loweredFields.Children.Add(emoji);
			var remove = new Button { Content = Localization.T("移除答案"), Margin = new Thickness(8, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
			loweredFields.Children.Add(remove);
			rows.Add((stack, answer, emoji));
			remove.Click += removal.Remove;
			// Renumbers the labels and updates the remove and add buttons for the new count.
			RefreshAnswerLabels();
			answer.Focus();
		}
		internal void RefreshAnswerLabels()
		{
			for (int i = 0; i < rows.Count; i++)
			{
				var row = rows[i];
				var label = Localization.F("答案 {0}", i + 1);
				// Each row's first TextBlock is used as its label, so labels follow position:
				// removing answer 2 of 4 renames the old answer 3 to answer 2.
				row.row.Children.OfType<TextBlock>().First().Text = label;
				AutomationProperties.SetName(row.answer, label);
				AutomationProperties.SetName(row.emoji, Localization.F("答案 {0} 的表情", i + 1));
				foreach (var button in MainWindow.SettingsDescendants(row.row).OfType<Button>())
				{
					// Remove buttons work only while more than two answers exist.
					button.IsEnabled = rows.Count > 2;
					AutomationProperties.SetName(button, Localization.F("移除答案 {0}", i + 1));
				}
			}
			if (add != null)
				add.IsEnabled = rows.Count < 10;
		}
		internal void OnAddClick(object sender, RoutedEventArgs e)
		{
			AddAnswer();
		}
		/// <summary>
		/// Needs pendingPoll to be set. It matches the duration option the pending poll was built
		/// with.
		/// </summary>
		internal bool MatchesPendingDuration(MainWindow.PollDuration option) => option.Minutes == Json.Int(pendingPoll!["durationMinutes"]);
		internal bool CanPublish() => !livePermissionDenied && allowed();
		internal void RefreshAccess()
		{
			// Does nothing unless this editor's host is still the open modal.
			if (!ReferenceEquals(window._modalHost, host))
				return;
			var enabled = CanPublish();
			accessStatus.Text = enabled ? "" : Localization.T("当前无法发布投票，填写内容已保留。");
			accessStatus.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
			if (publish != null)
				publish.IsEnabled = !sending && enabled && removeReply?.Visibility != Visibility.Visible;
		}
		internal void OnPermissionsChanged(JsonObject snapshot)
		{
			// Ignores snapshots that carry no permissions object for the reply channel.
			if (!ReferenceEquals(window._modalHost, host) || replyChannel is not int channel || snapshot[channel.ToString()]?["permissions"] is not JsonObject permissions)
				return;
			// Only an explicit false denies, so a missing or non-boolean key leaves publishing
			// allowed. The flag is recomputed on every snapshot: {VIEW_CHANNEL: true,
			// CREATE_POLLS: false} denies, and a later snapshot with all true clears it.
			livePermissionDenied = new[] { "VIEW_CHANNEL", "SEND_MESSAGES", "CREATE_POLLS" }.Any(key => permissions[key] is JsonValue value && value.TryGetValue<bool>(out var enabled) && !enabled);
			RefreshAccess();
		}
		internal void OnAccessLost(int channel)
		{
			if (!ReferenceEquals(window._modalHost, host) || channel != replyChannel)
				return;
			// Losing access sets the denial, which only a later permission snapshot clears.
			livePermissionDenied = true;
			RefreshAccess();
		}
		internal Task RemoveUnavailableReplyAsync()
		{
			// Acts only before any publish attempt. replyRemoved stops a later deletion notice
			// from showing the button again.
			if (!publishAttempted && ReferenceEquals(window._modalHost, host) && removeReply?.Visibility == Visibility.Visible)
			{
				removeUnavailableReply!();
				replyRemoved = true;
				removeReply.Visibility = Visibility.Collapsed;
				error.Text = "";
				RefreshAccess();
			}
			return Task.CompletedTask;
		}
		internal void OnMessageChanged(int channel, int id, JsonNode? message)
		{
			// Reacts only to a null message for the reply target in the reply channel.
			if (!ReferenceEquals(window._modalHost, host) || channel != replyChannel || id != replyId || message != null)
				return;
			replyDeleted = true;
			// After a publish attempt only replyDeleted is recorded. The catch path in
			// PublishAsync shows the removal button if the send is then rejected.
			if (!publishAttempted && !replyRemoved)
			{
				removeReply!.Visibility = Visibility.Visible;
				error.Text = Localization.T("要回复的消息已删除，填写内容已保留。");
				RefreshAccess();
			}
		}
		internal void OnUnloaded(object sender, RoutedEventArgs e)
		{
			window._messageChanges.Changed -= OnMessageChanged;
		}
		internal async Task PublishAsync()
		{
			// Prevents a second send while one is in flight or while a deleted reply is still
			// waiting for removal.
			if (sending || removeReply?.Visibility == Visibility.Visible)
				return;
			if (!ReferenceEquals(window._modalHost, host) || !CanPublish())
			{
				RefreshAccess();
				return;
			}
			// A pending poll is reused exactly. Otherwise the poll is built from the form, which
			// needs a selected duration item.
			var poll = pendingPoll ?? PollDraft.Create(question.Text, rows.Select(r => new PollAnswerDraft(r.answer.Text, r.emoji.Text)), multiple.IsChecked.GetValueOrDefault(), ((PollDuration)duration.SelectedItem).Minutes);
			publishAttempted = true;
			// With confirmation tracking on, the poll is kept before sending, so a failure with an
			// unknown outcome leaves it for an identical retry.
			if (trackSendConfirmation)
				pendingPoll = poll;
			sending = true;
			error.Text = "";
			actions.IsEnabled = panel.IsEnabled = false;
			// Marks the modal busy while the send is awaited.
			window._modalBusy = true;
			try
			{
				await submit(poll);
				// Closes only if this editor is still the open modal.
				if (ReferenceEquals(window._modalHost, host))
				{
					window._modalBusy = false;
					window.CloseModal();
				}
			}
			catch (Exception ex)
			{
				// A server rejection means the poll was not published, so the pending copy and
				// attempt flag are cleared and editing is allowed again. A missing reply target
				// marks the reply as deleted.
				if (ex is RpcException { PollSendRejected: true } rejected)
				{
					pendingPoll = null;
					publishAttempted = false;
					if (rejected.IsMissingReplyTarget)
						replyDeleted = true;
				}
				if (ReferenceEquals(window._modalHost, host))
				{
					// Picks one of three messages: a pending poll gets the unconfirmed-retry
					// prompt, an InvalidOperationException or rejection gets its formatted text,
					// and anything else gets a connection hint.
					error.Text = pendingPoll != null ? Localization.T("发布结果尚未确认，请原样重试。") : (ex is InvalidOperationException || ex is RpcException { PollSendRejected: true } ? UserError.Format(ex) : Localization.T("投票未能发布，请检查连接后重试。"));
					// Showing the removal button here also keeps publishing off until the reply is
					// removed.
					if (pendingPoll == null && replyDeleted && !replyRemoved && removeReply != null)
					{
						removeReply.Visibility = Visibility.Visible;
						error.Text = Localization.T("要回复的消息已删除，填写内容已保留。");
					}
				}
			}
			finally
			{
				sending = false;
				if (ReferenceEquals(window._modalHost, host))
				{
					window._modalBusy = false;
					// The form stays locked while a poll is pending, so the retry sends unchanged
					// content. The button text switches to the retry-and-confirm label.
					panel.IsEnabled = pendingPoll == null;
					actions.IsEnabled = true;
					if (publish != null)
						publish.Content = Localization.T(pendingPoll != null ? "重试并确认" : "发布投票");
					RefreshAccess();
				}
			}
		}
		internal Task CancelAsync()
		{
			window.CloseModal();
			return Task.CompletedTask;
		}
		internal void OnClose()
		{
			// Delegate equality compares the target and the method, so the window's callback is
			// cleared only if it is this editor's RefreshAccess.
			if (Equals(window._refreshPollEditorAccess, new Action(RefreshAccess)))
				window._refreshPollEditorAccess = null;
			window.MessageChannelPermissionsChanged -= OnPermissionsChanged;
			window.MessageChannelAccessLost -= OnAccessLost;
			// Runs the close handler that was in place before this editor, keeping it in the
			// chain.
			previousClose?.Invoke();
		}
	}
	sealed class RemoveAnswerHandler
	{
		public StackPanel row; public PollEditor editor;
		public RemoveAnswerHandler()
		{
		}
		internal void Remove(object? sender, RoutedEventArgs e)
		{
			// Keeps at least two answers.
			if (editor.rows.Count <= 2)
				return;
			editor.rows.RemoveAll(IsRow);
			editor.options.Children.Remove(row);
			editor.RefreshAnswerLabels();
			// Moves focus to the last remaining answer.
			if (editor.rows.Count > 0)
				editor.rows[^1].answer.Focus();
		}
		internal bool IsRow((StackPanel row, TextBox answer, TextBox emoji) r) => ReferenceEquals(r.row, row);
	}

	/// <summary>
	/// A member row outside the member list, drawn with the list's own item template (profile on
	/// click, the member menu on right-click).
	/// </summary>
	private FrameworkElement MemberRow(MemberItem member) =>
		new ContentPresenter { Content = member, ContentTemplate = MemberList.ItemTemplate };

	/// <summary>
	/// The profile texts a user carries as JSON text (pronounsJson, aboutJson). Json reads the text;
	/// Localized gives a plain string, an array's entries joined with the separator, or an object's
	/// entry for the interface language (else its first entry).
	/// </summary>
	private static class NativeProfileCard
	{
		internal static JsonNode? Json(JsonNode? raw)
		{
			if (raw is not JsonValue value || !value.TryGetValue<string>(out var text)) return raw;
			try { return text.Length == 0 ? null : JsonNode.Parse(text); }
			catch (System.Text.Json.JsonException) { return value; }
		}
		internal static string Localized(JsonNode? value, string separator) => value switch
		{
			JsonValue text when text.TryGetValue<string>(out var plain) => plain,
			JsonArray items => string.Join(separator, items.Select(item => Localized(item, separator)).Where(item => item.Length > 0)),
			JsonObject map => Localized(map[Localization.Language] ?? map.FirstOrDefault().Value, separator),
			_ => ""
		};
	}

	/// <summary>
	/// `Add` loads one page. Each run takes a new `version` token, so a response that is overtaken
	/// by a later load or by `_invalidatePollVoters` is discarded. Results are also dropped if the
	/// connection, account, drawer generation or shown message has changed.
	/// </summary>
	private async Task ShowPollVotersAsync(int messageId, int optionId, Func<JsonObject, Task<JsonNode?>>? query = null)
	{
		if (!SupportsServerFeature("messagePolls") || (query is null && _server?.Connected != true))
			throw new InvalidOperationException(Localization.T("当前服务器尚不支持查看投票人。"));
		var connection = _server;
		var account = _ownId;
		var panel = OpenDrawer(Localization.T("投票人"), "poll-voters");
		_pollVotersMessageId = messageId;
		var generation = _drawerGeneration;
		int version = 0;
		bool loading = false;
		int? cursor = null;
		var seen = new HashSet<int>();
		var rows = new StackPanel();
		panel.Children.Add(rows);
		var status = UiKit.Text(""); panel.Children.Add(status);
		Button? more = null;
		async Task Add(bool reset)
		{
			// A refresh clears `loading`, so it can start while a load-more is still in flight.
			// The older response then fails its token check.
			if (reset) loading = false;
			if (loading || !Equals(connection, _server) || !Equals(account, _ownId) || generation != _drawerGeneration || _pollVotersMessageId != messageId) return;
			loading = true;
			int token = ++version;
			try
			{
				var parameters = new JsonObject { ["messageId"] = messageId, ["optionId"] = optionId };
				if (cursor is not null && !reset) parameters["cursor"] = cursor.Value;
				if (reset) status.Text = Localization.T("正在加载投票人…");
				var result = await (query is null ? connection!.QueryAsync("messages.listPollVoters", parameters) : query(parameters));
				if (token != version || !Equals(account, _ownId) || generation != _drawerGeneration || _pollVotersMessageId != messageId) return;
				// Old rows stay visible until the refreshed first page arrives.
				if (reset) { rows.Children.Clear(); status.Text = ""; seen.Clear(); cursor = null; }
				var items = result?["items"] as JsonArray;
				var next = result?["nextCursor"]?.GetValue<int>();
				// A page fails validation if `items` is missing, if it has more than 20 items
				// while also returning a cursor, or if it has neither `unchanged` nor a positive
				// `updatedAtMs`.
				if (items is null || items.Count > 20 && next is not null ||
					result?["unchanged"] is null && result?["updatedAtMs"]?.GetValue<long>() is not > 0)
					throw new InvalidOperationException(Localization.T("目标服务器未返回投票人。"));
				int accepted = 0;
				foreach (var item in items)
				{
					var user = item?["user"]; int id = Json.Int(user?["id"], 0);
					// Invalid ids and voters already seen on earlier pages are skipped. Any skip
					// makes the count check below throw, although rows for the accepted voters
					// stay in the list.
					if (id <= 0 || !seen.Add(id)) continue;
					accepted++;
					// Built as the member list builds its rows (RefreshMembers), with the voter's pronouns
					// and about text as the second line.
					var member = new MemberRowBuilder { window = this }.ToMemberItem(user!) with
					{
						Activity = NativeProfileCard.Localized(NativeProfileCard.Json(user?["pronounsJson"]), ";"),
						CustomStatus = NativeProfileCard.Localized(NativeProfileCard.Json(user?["aboutJson"]), "⏎ ")
					};
					var row = MemberRow(member);
					rows.Children.Add(row);
				}
				if (accepted != items.Count) throw new InvalidOperationException(Localization.T("目标服务器返回了重复投票人。"));
				cursor = next is null ? null : next;
				// A cursor that comes back while no voter has been collected counts as pagination
				// that does not advance.
				if (cursor is not null && seen.Count == 0) throw new InvalidOperationException(Localization.T("目标服务器分页未推进。"));
				// `more` is assigned before the first call to `Add`, so it is set here.
				more!.Visibility = cursor is null ? Visibility.Collapsed : Visibility.Visible;
				status.Text = seen.Count == 0 ? Localization.T("暂无投票人") : "";
			}
			catch (Exception ex) when (token == version)
			{
				if (!Equals(account, _ownId) || generation != _drawerGeneration || _pollVotersMessageId != messageId) return;
				status.Text = "";
				ShowManagementReadError(panel, ex); Notice(ex.Message);
			}
			finally { if (token == version) loading = false; }
		}
		UiKit.Button(panel, Localization.T("刷新投票人"), () => Add(true));
		more = UiKit.Button(panel, Localization.T("加载更多"), () => Add(false)); more.Visibility = Visibility.Collapsed;
		// Bumping the version makes any in-flight page response be ignored.
		_invalidatePollVoters = () => { version++; loading = false; };
		// The first load passes false; with no cursor yet, it still fetches page one.
		await Add(false);
	}

	// 在覆盖层中分栏呈现用户设置。
	private void ShowSettings(string page = "个人资料")
	{
		page = Localization.T(page);
		// When the overlay is already open, switching pages first asks `MayLeaveSettings`, and
		// does nothing if that refuses.
		if (SettingsOverlay.Visibility == Visibility.Visible && !MayLeaveSettings())
			return;
		// Focus is remembered only when the overlay opens, not on a page switch inside it.
		if (!SettingsOverlay.IsVisible)
			_settingsPreviousFocus = System.Windows.Input.Keyboard.FocusedElement;
		ClearSettingsContext(); CloseMemberCard(false);
		CloseModal();
		SettingsOverlay.Visibility = Visibility.Visible;
		SettingsHeading.Text = Localization.T("用户设置");
		SettingsNavigation.Children.Clear();
		SettingsSearch.Clear();
		string? current = null;
		// A group heading is added whenever the group differs from the previous page's group, so
		// pages of one group must be adjacent to share a heading.
		foreach (var (name, group, _) in SettingsPages)
		{
			if (current != group)
			{
				var heading = UiKit.Text(group, 11, "#949BA4", true);
				heading.Margin = new Thickness(10, 20, 0, 8);
				SettingsNavigation.Children.Add(heading); current = group;
			}
			var button = UiKit.Button(SettingsNavigation, name, () => { if (MayLeaveSettings()) RenderSettings(name); return Task.CompletedTask; }, page == name);
			button.Tag = name;
		}
		UiKit.Button(SettingsNavigation, Localization.T("退出登录"), async () => { if (MayLeaveSettings()) await LogoutAsync(); return; });
		RenderSettings(page);
		// Layout runs first so the newly created buttons exist in the visual tree before focus
		// moves to the selected page.
		SettingsOverlay.UpdateLayout();
		SettingsNavigation.Children.OfType<Button>().FirstOrDefault(b => b.Tag as string == page)?.Focus();
	}
	/// <summary>
	/// `query` and `save` replace the default `others.getSettings` and `others.updateSettings` calls
	/// when given. The permission and shape checks run after the read returns. Any failure replaces
	/// the loading text with an error and a retry button.
	/// </summary>
	private async Task RenderPlatformAsync(Panel panel, Func<Task<JsonNode?>>? query = null, Func<JsonObject, Task>? save = null)
	{
		var scope = CaptureSurfaceContext();
		var formGeneration = _settingsFormGeneration;
		var loadGeneration = ++_platformSettingsGeneration;
		panel.Children.Clear();
		UiKit.Heading(panel, Localization.T("平台管理"), Localization.T("这些设置作用于整个平台，包括所有服务器。"));
		var loading = UiKit.Text(Localization.T("正在加载平台设置…"), 13, "#949BA4");
		panel.Children.Add(loading);
		JsonNode? settings;
		try
		{
			settings = await (query is null
				? scope.Connection!.QueryAsync("others.getSettings")
				: query());
			if (!CanRenderSettings(scope, formGeneration) || loadGeneration != _platformSettingsGeneration) return;
			if (!CanPlatform("MANAGE_SETTINGS"))
				throw new ArgumentException(Localization.T("你没有管理平台设置的权限。"));
			if (settings is not JsonObject)
				throw new ArgumentException(Localization.T("平台设置暂不可用，请重试。"));
		}
		catch (Exception ex)
		{
			if (CanRenderSettings(scope, formGeneration) && loadGeneration == _platformSettingsGeneration)
			{
				panel.Children.Remove(loading);
				ShowManagementReadError(panel, ex);
				// Retry re-runs the whole render, which clears the panel first.
				UiKit.Button(panel, Localization.T("重试"), () => RenderPlatformAsync(panel, query, save));
			}
			return;
		}
		panel.Children.Remove(loading);
		var name = UiKit.Input(panel, Localization.T("平台名称"), Json.Str(settings["name"], ""), 24);
		var description = UiKit.Input(panel, Localization.T("平台介绍"), Json.Str(settings["description"], ""), 128, true);
		var flags = new Dictionary<string, CheckBox>();
		var flagItems = new[]
		{
			("allowNewUsers", Localization.T("允许新用户注册")),
			("directMessagesEnabled", Localization.T("允许私信")),
			("enableSearch", Localization.T("启用消息搜索")),
			("showWelcomeDialog", Localization.T("显示欢迎信息")),
			("enablePlugins", Localization.T("启用服务器插件"))
		};
		foreach (var (key, label) in flagItems)
			flags[key] = UiKit.Toggle(panel, label, Json.Bool(settings[key], false));
		var writing = false;
		UiKit.Button(panel, Localization.T("保存平台设置"), async () =>
		{
			// `writing` blocks a second submit while a save is in flight and is reset in the
			// finally block.
			if (!CanRenderSettings(scope, formGeneration) || writing) return;
			writing = true;
			try
			{
				var input = new JsonObject
				{
					["name"] = name.Text.Trim(),
					["description"] = description.Text.Trim()
				};
				foreach (var (key, checkbox) in flags)
					input[key] = checkbox.IsChecked == true;
				var saveTask = save is not null ? save(input)
					: scope.Connection!.MutateAsync("others.updateSettings", input);
				await saveTask;
				if (CanRenderSettings(scope, formGeneration))
					Notice(Localization.T("平台设置已保存。"));
			}
			catch (Exception ex) when (ex is not OperationCanceledException && CanRenderSettings(scope, formGeneration))
			{
				MessageBox.Show(ex.Message);
			}
			finally
			{
				writing = false;
			}
		}, true);
		// The metrics header and list are appended to the same panel below the settings form.
		UiKit.Button(panel, Localization.T("服务器巡查"), async () =>
		{
			try
			{
				var result = await scope.Connection!.QueryAsync("captchaAssessments.listServerMetrics");
				if (!CanRenderSettings(scope, formGeneration)) return;
				var latest = result as JsonObject
					?? throw new InvalidOperationException(Localization.T("目标服务器未返回服务器巡查数据。"));
				Surface.RenderManagementHeader(panel,
					Localization.T("服务器巡查"),
					Localization.T("查看每个服务器的使用情况、保存空间、带宽、CPU 和人脸检测，并可单独修改配额。"),
					Localization.T("编辑 TURN/STUN"), Localization.T("展开全部"), Localization.T("收起全部"));
				// A response without `servers` renders as an empty list instead of failing.
				Surface.RenderServerMetrics(panel, scope, formGeneration,
					latest["servers"] as JsonArray ?? new JsonArray(),
					Json.Obj(latest["trend"]),
					false);
			}
			catch (Exception ex) when (CanRenderSettings(scope, formGeneration))
			{
				Notice(ex.Message, NoticeKind.Error);
			}
		});
		UiKit.Button(panel, Localization.T("查看巡查与管理记录"), async () =>
		{
			try
			{
				await ShowAuditAsync(null, null);
			}
			catch (Exception ex)
			{
				Notice(ex.Message);
			}
		});
		// Runs after every input has been created.
		RememberCommunitySettingsInputs();
	}
	/// <summary>
	/// A settings form may write only while the surface it was built for is current: the same
	/// session and community, the same settings context and form generation, and the overlay shown.
	/// </summary>
	private bool CanRenderSettings(SurfaceContext scope, int formGeneration) =>
		scope.SameScope(this) && SettingsContextCurrent && formGeneration == _settingsFormGeneration
		&& SettingsOverlay.Visibility == Visibility.Visible;

	/// <summary>
	/// The platform page's server survey: a header with expand and collapse buttons over one
	/// collapsible card per server, each listing the values the server reports. Editing TURN/STUN
	/// or a server's quota names no procedure in any file, so no control is drawn for them.
	/// </summary>
	private static class Surface
	{
		internal static void RenderManagementHeader(Panel panel, string title, string description,
			string editNetwork, string expandAll, string collapseAll)
		{
			UiKit.Heading(panel, title, description);
			UiKit.Button(panel, expandAll, () => SetExpanded(panel, true));
			UiKit.Button(panel, collapseAll, () => SetExpanded(panel, false));
		}

		internal static void RenderServerMetrics(Panel panel, SurfaceContext scope, int formGeneration,
			JsonArray servers, JsonObject trend, bool expanded)
		{
			if (servers.Count == 0) UiKit.Label(panel, Localization.T("暂无数据"));
			foreach (var server in servers.OfType<JsonObject>())
			{
				var values = new StackPanel();
				foreach (var (key, value) in server)
					values.Children.Add(UiKit.Text($"{key}: {value?.ToJsonString()}", 12, "#B5BAC1"));
				panel.Children.Add(new Expander
				{
					Header = Json.Str(server["name"], Json.Int(server["id"]).ToString()),
					IsExpanded = expanded,
					Content = values
				});
			}
			foreach (var (key, value) in trend)
				panel.Children.Add(UiKit.Text($"{key}: {value?.ToJsonString()}", 12, "#949BA4"));
		}

		static void SetExpanded(Panel panel, bool expanded)
		{
			foreach (var expander in panel.Children.OfType<Expander>()) expander.IsExpanded = expanded;
		}
	}
}
