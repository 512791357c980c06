/*
 * Runs three async navigation actions on the main window, each of which re-checks access against
 * the server before it changes what is shown. Each one records session, account, server or version
 * state before awaiting, and a local Current check drops the result if any of that has changed in
 * the meantime. Mention targets are cached per channel, and a set of in-flight scopes stops
 * duplicate requests. Navigation re-syncs the community structure and confirms the entry still
 * exists before committing. Event links are checked inside a modal that shows a retry on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
	async Task LoadMentionTargetsAsync(int channel, Action refresh)
	{
		MentionScope? scope = ActiveMentionScope(channel);
		// Add returns false while the same scope is already loading, so overlapping calls leave at
		// once.
		if (scope is null || !_mentionRequests.Add(scope)) return;
		try
		{
			try
			{
				JsonNode? response = await scope.Connection.QueryAsync("messages.getMentionTargets",
					new { channelId = channel });
				// The active scope may have changed during the await, in which case the response
				// is discarded.
				if (ActiveMentionScope(channel) != scope) return;
				// A missing userIds array leaves this null rather than empty, and ids that read as
				// zero or less are dropped.
				HashSet<int>? userIds = response?["userIds"] is JsonArray ids
					? ids.Select(id => Json.Int(id, 0)).Where(id => id > 0).ToHashSet()
					: null;
				HashSet<int> allowedRoles = (response == null ? null
					: Json.Arr(response["roles"]).OfType<JsonObject>().Select(role => Json.Int(role["id"], 0)).ToHashSet())
					?? new HashSet<int>();
				// Visible roles fall back to the allowed roles list when the response has no
				// separate visibleRoles.
				JsonNode? visibleRoles = response?["visibleRoles"] ?? response?["roles"];
				MentionChoice[] choices = Json.Arr(visibleRoles).OfType<JsonObject>()
					.Select(role => MentionRoleChoice(role, allowedRoles))
					.Where(role => role.Id > 0 && !string.IsNullOrWhiteSpace(role.Name))
					.ToArray();
				// The everyone and here entries use id 0, which the role filter above would
				// otherwise exclude, so they are prepended afterwards.
				if (response != null && Json.Bool(response["everyone"], false))
					choices =
					[
						new MentionChoice(0, "everyone", "everyone", null, null, true),
						new MentionChoice(0, "here", "here", null, null, true),
						.. choices
					];
				// The cache is bounded by clearing it whole: with 32 channels cached, loading a
				// 33rd leaves only that one.
				if (_mentionTargets.Count >= 32) _mentionTargets.Clear();
				_mentionTargets[channel] = new MentionTargets(scope, userIds, choices, Environment.TickCount64);
			}
			catch
			{
				// On failure an empty result is cached, but only while the scope is still active.
				if (ActiveMentionScope(channel) == scope)
					_mentionTargets[channel] = new MentionTargets(scope, new HashSet<int>(),
						Array.Empty<MentionChoice>(), Environment.TickCount64);
			}
		}
		finally
		{
			// Removing the scope lets a later request for it run, and refresh fires only for the
			// still-active scope.
			_mentionRequests.Remove(scope);
			if (ActiveMentionScope(channel) == scope) refresh();
		}
	}

	async Task OpenNavigationEntryAsync(NavigationEntry entry, Func<bool>? stillCurrent = null,
		Func<string, Task<JsonNode>>? query = null, Action<JsonNode>? apply = null, Action? closeDrawer = null,
		Func<NavigationEntry, Func<bool>, Task>? navigate = null)
	{
		// The && binds tighter than ||, so this returns when there is neither a server nor an
		// injected query, when navigation is busy, or when the caller reports staleness.
		if (_server is null && query is null || NavigationBusy || stillCurrent?.Invoke() == false) return;
		var context = CaptureSurfaceContext();
		var account = _cloudAccountGeneration;
		var server = _settings.Server;
		int originChannel = _channelId;
		bool committing = false;
		// Once committing is set, the channel check is dropped because the navigation itself
		// changes _channelId.
		bool Current() => stillCurrent?.Invoke() != false && context.SameSession(this)
			&& account == _cloudAccountGeneration && server == _settings.Server
			&& (committing || _channelId == originChannel);
		// The owner token ensures that only the call that still owns navigation clears the shared
		// flags in finally.
		object owner = new();
		_navigationOwner = owner;
		_navigationPendingCurrent = Current;
		_navigating = true;
		ServerConnection? connection = _server;
		try
		{
			// Captured before the sync, so that an access change during either await drops the
			// result at the check below.
			long accessRevision = _messageChannelAccessRevision;
			JsonNode? structure = await (query?.Invoke("communities.sync")
				?? connection!.QueryAsync("communities.sync", null));
			if (!Current()) return;
			if (structure is null) throw new IOException(Localization.T("无法验证频道权限。"));
			JsonNode? dms = entry.Kind == "dm"
				? await (query?.Invoke("dms.get") ?? connection!.QueryAsync("dms.get", null))
				: null;
			if (!Current() || accessRevision != _messageChannelAccessRevision) return;
			var userNames = _users.ToDictionary(pair => pair.Key, pair => Json.Str(pair.Value["name"], ""));
			// The target must still appear, with the same kind and id, in a catalog built from the
			// fresh structure.
			if (!NavigationCatalog.Build(structure, dms, userNames, _unread, null)
				.Any(candidate => candidate.Kind == entry.Kind && candidate.Id == entry.Id))
				throw new IOException(Localization.T("该频道已不存在，或访问权限已改变。"));
			if (apply is not null) apply(structure);
			else
			{
				foreach (string key in new[] { "communities", "channels", "categories", "channelPermissions" })
					_bootstrap[key] = structure[key]?.DeepClone();
				ApplyStructure(structure);
				if (_communityId > 0) LoadCommunityChannels(false);
			}
			// After the new structure is applied, non-server entries are also rejected if their
			// channel was revoked.
			if (!Current() || entry.Kind != "server" && MessageChannelRevoked(entry.Id)) return;
			closeDrawer?.Invoke();
			if (!Current()) return;
			committing = true;
			if (navigate is not null)
			{
				await navigate(entry, Current);
				return;
			}
			if (entry.Kind == "server")
			{
				CommunityList.SelectedItem = _vm.Communities.First(community => community.Id == entry.Id);
				RenderHome();
				return;
			}
			await NavigateToMessageAsync(entry.Id, null, Current);
			// Repeats the session checks without the origin-channel test and requires the active
			// channel to be the target before moving focus.
			if (!context.SameSession(this) || account != _cloudAccountGeneration || server != _settings.Server
				|| ActiveNavigationChannel != entry.Id) return;
			if (entry.Kind == "voice") JoinVoiceButton.Focus();
			else if (_threadReadScope is { Private: true } thread && thread.Channel == entry.Id)
				thread.ReplyEditor?.Focus();
			else Composer.Focus();
		}
		catch (Exception) when (!Current()) { }
		finally
		{
			if (_navigationOwner == owner)
			{
				_navigating = false;
				_navigationOwner = null;
				_navigationPendingCurrent = null;
			}
		}
	}

	async Task OpenEventLinkAsync(Uri uri, EventApi? supplied = null, Func<bool>? externalCurrent = null)
	{
		// Rejects a link that has an event intent but also carries user info.
		if (EventLink.HasIntent(uri) && uri.UserInfo.Length > 0)
		{
			Notice(Localization.T("活动链接无效或包含冲突参数，请重新复制链接。"), NoticeKind.Info);
			return;
		}
		// Links to another origin, links without an event intent, or servers without scheduled
		// events are opened as ordinary links.
		if (!EventLink.SameOrigin(_settings.Server, uri) || !EventLink.HasIntent(uri)
			|| !SupportsServerFeature("scheduledEvents"))
		{
			(_externalMessageLink ?? MessageMarkup.OpenLink)(uri.AbsoluteUri);
			return;
		}
		if (!EventLink.TryParse(uri, out int eventId))
		{
			Notice(Localization.T("活动链接无效或包含冲突参数，请重新复制链接。"), NoticeKind.Info);
			return;
		}
		var scope = CaptureSurfaceContext();
		var serverOrigin = _settings.Server;
		// Incrementing the version makes any earlier event-link open stale.
		long version = ++_eventLinkVersion;
		EventApi api = supplied ?? ScheduledApi();
		StackPanel panel = OpenModal(Localization.T("打开活动"), 460, false);
		var host = _modalHost;
		UiKit.Label(panel, Localization.T("正在核对活动访问权限…"));
		// Requiring the same modal host means that closing or replacing the modal cancels the
		// result.
		bool Current() => externalCurrent?.Invoke() != false && scope.SameSession(this)
			&& serverOrigin == _settings.Server && version == _eventLinkVersion && ReferenceEquals(host, _modalHost);
		try
		{
			JsonNode? detail = await api.Query("get", new JsonObject { ["eventId"] = eventId });
			if (!Current()) return;
			// The reply must echo the requested id and carry a positive community id.
			if (detail == null || Json.Int(detail["id"], 0) != eventId || Json.Int(detail["communityId"], 0) <= 0)
				throw new InvalidOperationException(Localization.T("活动不存在或无权查看。"));
			await ShowEventDetailAsync(eventId, api, false, Json.Int(detail["communityId"], 0));
		}
		catch (Exception ex)
		{
			if (Current())
			{
				panel.Children.Clear();
				UiKit.Label(panel, Localization.T("无法打开活动：") + EventError(ex));
				// Retry passes the same api and external check, and gets a new version number.
				EventButton(panel, Localization.T("重试"), () => OpenEventLinkAsync(uri, api, externalCurrent), false);
			}
		}
	}
}
