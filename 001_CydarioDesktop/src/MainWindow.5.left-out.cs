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
