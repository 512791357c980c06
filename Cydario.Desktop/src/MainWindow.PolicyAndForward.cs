/*
 * Shows the server policy drawer, the message-forward modal, and restores sync and private-call
 * state after connecting. Each method captures the current connection, and sometimes generation
 * counters, before awaiting. After each await it checks that they still match before touching the
 * UI or state, so late replies from an old server or drawer are dropped. Rule, acceptance and mute
 * edits finish by reopening the policy drawer, so it always shows freshly queried data. Forwarding
 * listens for source-channel invalidation only while targets load. Call restore resumes or ends
 * the stored call, then reconciles it with the server's current call.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Threading.Channels;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using System.Buffers;
using System.Security.Cryptography;
using Cydario.Core;
using HtmlAgilityPack;
using Microsoft.Win32;
using SIPSorceryMedia.Abstractions;
using XamlAnimatedGif;

namespace Cydario.Desktop;

public partial class MainWindow
{
	private async System.Threading.Tasks.Task OpenServerPolicyAsync()
	{
		if (_server == null || _communityId == 0)
			return;
		ServerConnection conn = _server;
		int communityId = _communityId;
		StackPanel panel = OpenDrawer(Cydario.Core.Localization.T("服务器规则与有效权限"), "details");
		// Read after OpenDrawer, so opening another drawer while the query is pending changes the
		// counter and discards this reply.
		int generation = _drawerGeneration;
		JsonNode node = await conn.QueryAsync("communities.policy", new
		{
			communityId
		});
		if (node == null || !ReferenceEquals(_server, conn) || generation != _drawerGeneration)
			return;
		UiKit.Label(panel, Cydario.Core.Localization.T("接受最新规则后才能发送消息和加入语音。"));
		TextBox txtRules = UiKit.Input(panel, Cydario.Core.Localization.T("服务器规则"), (Json.Str(node["rules"], "")), 4000, true);
		// Editable only with MANAGE_SETTINGS; otherwise no save button is added.
		txtRules.IsReadOnly = !CommunityPermission("MANAGE_SETTINGS");
		if (!txtRules.IsReadOnly)
			UiKit.Button(panel, Cydario.Core.Localization.T("保存服务器规则"), async () =>
			{
				// Sends the rules revision seen when the drawer opened as currentVersion.
				await conn.MutateAsync("communities.policy.update", new
				{
					communityId,
					currentVersion = Json.Int(node["rulesRevision"], 0),
					rules = txtRules.Text
				}, default(CancellationToken));
				if (ReferenceEquals(_server, conn))
				{
					await OpenServerPolicyAsync();
				}
			});
		// Shown only for non-empty rules not yet accepted; e.g. accepted 2 and current 3 shows it,
		// and a missing accepted revision counts as 0.
		if (Json.Str(node["rules"], "").Length > 0 && Json.Int(node["acceptedRulesRevision"], 0) < Json.Int(node["rulesRevision"], 0))
			UiKit.Button(panel, Cydario.Core.Localization.T("我已阅读并接受规则"), async () =>
			{
				await conn.MutateAsync("communities.rules.accept", new
				{
					communityId,
					revision = Json.Int(node["rulesRevision"], 0)
				}, default(CancellationToken));
				if (!ReferenceEquals(_server, conn))
					return;
				// Resynchronizes before reopening, so the redrawn drawer reflects the acceptance.
				await SynchronizeStateAsync(conn);
				await OpenServerPolicyAsync();
			});
		JsonNode timeout = node["timeoutUntil"];
		// The timeout is in Unix milliseconds and is shown only while it lies in the future.
		if (timeout != null && Json.Long(timeout, 0L) > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
			UiKit.Label(panel, Cydario.Core.Localization.T("发言限制结束：") + DateTimeOffset.FromUnixTimeMilliseconds(Json.Long(timeout, 0L)).ToLocalTime().ToString("g"));
		UiKit.Heading(panel, Cydario.Core.Localization.T("有效频道权限"));
		foreach (KeyValuePair<string, JsonNode> entry in Json.Obj(node["permissions"]))
		{
			// Permission keys are channel ids as strings; an unknown id is labelled with the raw
			// key.
			JsonNode? channel = _allChannels.FirstOrDefault((JsonNode c) => Json.Int(c["id"], 0).ToString() == entry.Key);
			UiKit.Label(panel, (channel != null) ? Json.Str(channel["name"], "") : entry.Key);
			JsonNode? channelPermissions = entry.Value;
			// Lists only permissions whose value is true; a null channel entry lists nothing.
			IEnumerable<KeyValuePair<string, JsonNode>>? granted = (channelPermissions == null) ? null : Json.Obj(channelPermissions["permissions"]).Where((KeyValuePair<string, JsonNode> p) => Json.Bool(p.Value, false));
			foreach (KeyValuePair<string, JsonNode> permission in (granted ?? Array.Empty<KeyValuePair<string, JsonNode>>()))
			{
				// A key missing from PermissionLabels yields a default tuple with a null Item2,
				// which falls back to BasePermissionLabel.
				string label = MainWindow.PermissionLabels.FirstOrDefault(item => item.Item1 == permission.Key).Item2 ?? BasePermissionLabel(permission.Key);
				UiKit.Label(panel, label);
			}
		}
		if (CommunityPermission("MANAGE_USERS"))
		{
			// Every member except the one whose Id equals ownerId (the community's owner) can be
			// picked.
			int ownerId = Json.Int(Json.Arr(_bootstrap?["communities"]).FirstOrDefault(c => Json.Int(c?["id"], 0) == communityId)?["ownerId"], 0);
			Choice[] members = _vm.Members.Where((MemberItem m) => m.Id != ownerId).Select((MemberItem m) => new Choice(m.Id, m.Name)).ToArray<Choice>();
			var target = UiKit.Select<Choice>(panel, Cydario.Core.Localization.T("限制成员发言"), members, members.FirstOrDefault<Choice>());
			// Choice ids are minutes; 0 lifts the restriction instead of setting one.
			var duration = UiKit.Select<Choice>(panel, Cydario.Core.Localization.T("限制时长"), new Choice[4]
			{
				new Choice(0, Cydario.Core.Localization.T("解除限制")),
				new Choice(10, Cydario.Core.Localization.T("10 分钟")),
				new Choice(60, Cydario.Core.Localization.T("1 小时")),
				new Choice(1440, Cydario.Core.Localization.T("1 天"))
			}, new Choice(10, Cydario.Core.Localization.T("10 分钟")));
			UiKit.Button(panel, Cydario.Core.Localization.T("应用发言限制"), async () =>
			{
				// The picks are read when the button is pressed; with no member to pick nothing is sent.
				if (target.SelectedValue is not { } chosen || duration.SelectedValue is not { } length)
					return;
				if (length.Id <= 0)
				{
					// A duration of zero or less calls unsuspend rather than suspending for zero
					// minutes.
					await conn.MutateAsync("communities.user.unsuspend", new
					{
						communityId,
						userId = chosen.Id
					}, default(CancellationToken));
				}
				else
				{
					await conn.MutateAsync("communities.user.suspend", new
					{
						communityId,
						userId = chosen.Id,
						durationMinutes = length.Id,
						reason = ""
					}, default(CancellationToken));
				}
				if (ReferenceEquals(_server, conn))
				{
					// Refreshes the member list before reopening the drawer.
					RefreshMembers();
					await OpenServerPolicyAsync();
				}
			});
		}
	}

	private async System.Threading.Tasks.Task OpenForwardMessageAsync(MessageItem message, Func<System.Threading.Tasks.Task<(JsonNode, JsonNode)>>? offlineTargets = null)
	{
		if (!SupportsServerFeature("messageForwarding"))
			throw new InvalidOperationException(Cydario.Core.Localization.T("当前服务器尚不支持消息转发。"));
		ServerConnection conn = _server;
		StackPanel panel = OpenModal(Cydario.Core.Localization.T("转发消息"), 560.0, false);
		Border modal = _modalHost;
		int sourceChannel = Json.Int(message.Data["channelId"], 0);
		// Set by either handler below while targets load; checked once loading ends.
		bool sourceInvalidated = false;
		Action<int> invalidate = delegate(int id)
		{
			if (id == sourceChannel)
				sourceInvalidated = true;
		};
		// Only type-1 changes for the source channel invalidate it.
		Action<int, int, JsonNode> invalidateSource = delegate(int type, int id, JsonNode _)
		{
			if (type == 1 && id == sourceChannel)
				sourceInvalidated = true;
		};
		// These values must all still match after loading, or the result is neither rendered nor
		// reported.
		var surface = CaptureSurfaceContext();
		long account = _cloudAccountGeneration;
		string server = _settings.Server;
		long generation = _loadGeneration;
		int selectedChannel = _channelId;
		panel.Children.Add(UiKit.Text(Cydario.Core.Localization.T("正在加载可访问的频道…"), 13.0, "#F2F3F5", false));
		// Subscribed before the first await so a loss during loading is recorded; the finally
		// block always unsubscribes.
		MessageChannelAccessLost += invalidate;
		_messageChanges.Changed += invalidateSource;
		try
		{
			try
			{
				(JsonNode, JsonNode) loadedTargets;
				if (offlineTargets == null)
				{
					// A null connection counts as not connected. This check is skipped when an
					// offline supplier is given.
					if (!conn?.Connected ?? true)
						throw new InvalidOperationException(Cydario.Core.Localization.T("尚未连接服务器。"));
				}
				if (offlineTargets == null)
				{
					JsonNode? channels = await conn.QueryAsync("communities.sync");
					if (channels == null)
						throw new InvalidOperationException(Cydario.Core.Localization.T("无法加载频道。"));
					JsonNode dmChannels = await conn.QueryAsync("dms.get");
					loadedTargets = (channels, dmChannels);
				}
				else
				{
					// The supplier returns the same (channels, direct chats) pair as the two
					// queries above.
					loadedTargets = await offlineTargets();
				}
				(JsonNode, JsonNode) targets = loadedTargets;
				if (!(surface.IsCurrent() && _cloudAccountGeneration == account && _settings.Server == server && _loadGeneration == generation && _channelId == selectedChannel))
					return;
				// A source channel id of 0 skips the access check and goes straight to the form.
				if (sourceChannel > 0 && (sourceInvalidated || MessageChannelRevoked(sourceChannel) || !ChannelAllows(sourceChannel, "VIEW_CHANNEL")))
				{
					panel.Children.Clear();
					panel.Children.Add(UiKit.Text(Cydario.Core.Localization.T("原消息已删除或无法访问"), 13.0, "#F2F3F5", false));
				}
				else
				{
					RenderForwardMessageForm(panel, modal, message, targets.Item1, targets.Item2);
				}
			}
			catch (Exception ex)
			{
				// Errors are shown only if the view is still current. Retry reopens the whole
				// modal with the same offline supplier.
				if (surface.IsCurrent() && _cloudAccountGeneration == account && _settings.Server == server && _loadGeneration == generation && _channelId == selectedChannel)
				{
					panel.Children.Clear();
					panel.Children.Add(UiKit.Text(Cydario.Core.Localization.T("暂时无法加载转发目标：") + UserError.Format(ex), 13.0, "#F2F3F5", false));
					UiKit.Button(panel, Cydario.Core.Localization.T("重试"), async () =>
					{
						await OpenForwardMessageAsync(message, offlineTargets);
					});
				}
			}
		}
		finally
		{
			MessageChannelAccessLost -= invalidate;
			_messageChanges.Changed -= invalidateSource;
		}
	}

	private async System.Threading.Tasks.Task RestoreSyncStateAsync(ServerConnection connection)
	{
		string cursor = (_bootstrap == null) ? null : Json.Str(_bootstrap["syncCursor"], "");
		// An empty bootstrap cursor clears the cursor; otherwise an in-memory cursor wins. E.g.
		// existing "b" with bootstrap "a" keeps "b".
		_syncCursor = (string.IsNullOrEmpty(cursor) ? null : (_syncCursor ?? cursor));
		JsonNode userData = _bootstrap?["userData"];
		if (userData != null)
			ApplyCloudUserData(userData);
		// Sync failures are only logged, so startup continues without them.
		if (!string.IsNullOrEmpty(_syncCursor))
			try
			{
				await SynchronizeStateAsync(connection);
			}
			catch (Exception ex)
			{
				AppLog.Write("state-sync", ex.Message);
			}
	}

	private async System.Threading.Tasks.Task RestorePrivateCallAsync(ServerConnection connection)
	{
		// Stays false unless restore completes; a NOT_FOUND from the outer steps leaves it false.
		_privateCallsAvailable = false;
		try
		{
			// Call changes reach ReceivePrivateCallAsync through the window's listener.
			await SubscribePrivateCallsAsync(connection);
			JsonNode snapshot = _privateCall?.DeepClone();
			// Resumes only an active call whose channel is the desired voice channel.
			if (((snapshot == null) ? null : Json.Str(snapshot["state"], "")) == "active" && _desiredVoiceChannel?.Id == Json.Int(snapshot["channelId"], 0))
			{
				bool missing = false;
				try
				{
					JsonNode resumed = await connection.MutateAsync("calls.resume", new
					{
						callId = Json.Str(snapshot["id"], "")
					});
					if (_server != connection)
						return;
					await ReceivePrivateCallAsync(resumed);
				}
				catch (RpcException ex) when (ex.Code == "NOT_FOUND" || ex.Code == "CONFLICT")
				{
					missing = true;
				}
				if (missing)
				{
					if (_server != connection)
						return;
					// The copy drops the epoch and revision markers and is marked ended, so the
					// call is closed locally.
					JsonNode ended = snapshot.DeepClone();
					ended.AsObject().Remove("_callEpoch");
					ended.AsObject().Remove("_callRevision");
					ended["state"] = "ended";
					await ReceivePrivateCallAsync(ended);
				}
			}
			// If a call change arrives during the query, the counter differs and the local call is
			// not ended.
			long callSnapshot = _privateCallChanges;
			JsonNode current = await connection.QueryAsync("calls.current");
			if (_server != connection)
				return;
			if (current != null)
			{
				await ReceivePrivateCallAsync(current);
			}
			else if (_privateCall != null && callSnapshot == _privateCallChanges)
			{
				JsonNode endedCall = _privateCall.DeepClone();
				endedCall.AsObject().Remove("_callEpoch");
				endedCall.AsObject().Remove("_callRevision");
				endedCall["state"] = "ended";
				await ReceivePrivateCallAsync(endedCall);
			}
			_privateCallsAvailable = true;
		}
		catch (RpcException ex) when (ex.Code == "NOT_FOUND")
		{
		}
	}
}
