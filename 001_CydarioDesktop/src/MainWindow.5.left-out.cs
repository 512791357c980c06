// Left out of the build (see the README): MainWindow members from MainWindow.5.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
	/// <summary>
	/// `query` and `save` replace the default `others.getSettings` and `others.setSettings` calls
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
			if (!CanRenderSettings(scope, formGeneration)) return;
			if (!CanPlatform("MANAGE_SETTINGS"))
				throw new ArgumentException(Localization.T("你没有管理平台设置的权限。"));
			if (settings is not JsonObject)
				throw new ArgumentException(Localization.T("平台设置暂不可用，请重试。"));
		}
		catch (Exception ex)
		{
			if (CanRenderSettings(scope, formGeneration))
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
					: scope.Connection!.MutateAsync("others.setSettings", input);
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
					Json.Object(latest["trend"]),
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
				await ShowAuditLogAsync(null);
			}
			catch (Exception ex)
			{
				Notice(ex.Message);
			}
		});
		// Runs after every input has been created.
		RememberCommunitySettingsInputs();
	}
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
					ClearReply();
					HideThread();
				}
			}
			catch (Exception) when (!ReferenceEquals(_token, token) || !SameServer(_settings.Server, server)) { }
		}, () => _token == token && SameServer(_settings.Server, server),
			activeReplyId.HasValue ? () => OpenReplyJumpAsync(activeReplyId.Value) : null, channel, activeReplyId, true, threadScope is not null,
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
}
