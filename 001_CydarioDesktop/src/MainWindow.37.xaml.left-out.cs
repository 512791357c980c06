// Left out of the build (see the README): MainWindow members from MainWindow.37.xaml.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.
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

public partial class MainWindow
{
	/// <summary>
	/// Re-checks permissions after the form changes. A new event (_current null) reads creation
	/// rights from a one-item list query. An existing event is fetched by id and its revision is
	/// compared with the one the form was loaded from. The method then decides whether Save is
	/// enabled.
	/// </summary>
	private async Task EditEventAsync(AdminFormApi api)
	{
		var community = _selectedCommunityId;
		var generation = _settingsFormGeneration;
		if (!IsCurrentSettingsForm(generation)) return;
		// Incrementing the version invalidates earlier in-flight checks, so a slower older
		// response fails the comparisons at 46 or 56 and cannot overwrite a newer result.
		var accessVersion = ++_accessVersion;
		try
		{
			if (_current == null)
			{
				var latestEvents = await api.Query("list", new JsonObject { ["communityId"] = community, ["limit"] = 1 });
				if (!IsCurrentSettingsForm(generation) || accessVersion != _accessVersion) return;
				var selectedPlace = (EventPlace)place.SelectedItem;
				// External places need canCreateExternal. Other places need a voiceChannels entry
				// with the same id and canCreate true. For example, ChannelId 7 with an entry
				// {id:7, canCreate:false} is not authorized, and a null response is never
				// authorized.
				_authorized = selectedPlace.Kind == "external"
					? latestEvents != null && Json.Bool(latestEvents["canCreateExternal"], false)
					: latestEvents != null && Json.Arr(latestEvents["voiceChannels"]).Any(c => c != null && Json.Int(c["id"], 0) == selectedPlace.ChannelId && Json.Bool(c["canCreate"], false));
				state.Text = _authorized ? "" : Localization.T("权限已改变，填写内容已保留，当前不能保存。");
			}
			else
			{
				var latest = await api.Query("get", new JsonObject { ["eventId"] = Json.Int(_current["id"], 0) });
				if (!IsCurrentSettingsForm(generation) || accessVersion != _accessVersion) return;
				// Managing also needs the event to still be scheduled or active, so a cancelled or
				// ended event blocks saving even with canManage.
				_authorized = latest != null && Json.Bool(latest["canManage"], false)
					&& Json.Str(latest["status"], "") is "scheduled" or "active";
				// Counts as a remote change when the cover result is unconfirmed, when there is no
				// response, or when the revision differs. For example, the form loaded at revision
				// 3 and the server returns 4.
				_changedRemotely = _coverUncertain || latest == null || Json.Int(latest["revision"], 0) != _revision;
				// Cleared on every check so repeated checks do not stack old comparison panels.
				conflict.Children.Clear();
				if (!_authorized) state.Text = Localization.T("权限或活动状态已改变，填写内容已保留，当前不能保存。");
				else if (_changedRemotely && latest != null)
				{
					state.Text = Localization.T("活动已在其他地方更新。你的填写已保留，请先比较最新版本。");
					if (_coverUncertain)
					{
						UiKit.Label(conflict, Localization.T("活动内容已保存，但封面结果尚未确认。请核对服务器封面；保留草稿重试会重新上传，不会重复创建活动。"));
						conflict.Children.Add(EventCoverPreview(latest["cover"], 120));
						UiKit.Label(conflict, Localization.T("采用服务器版本会替换本表单的全部填写和封面；保留我的填写会按最新版本重新保存差异。"));
					}
					UiKit.Label(conflict, Localization.T("服务器版本：") + Json.Str(latest["title"], "") + " · " + EventWhen(latest) + " · " + Json.Str(latest["description"], ""));
					EventButton(conflict, Localization.T("采用服务器版本"), () =>
					{
						// Rebuilds the editor from the server copy, discarding the user's values.
						if (IsCurrentSettingsForm(generation)) ShowEventEditor(latest, _catalog, api, community);
						return Task.CompletedTask;
					}, false);
					EventButton(conflict, Localization.T("保留我的填写，使用最新版本重试"), () =>
					{
						if (!IsCurrentSettingsForm(generation)) return Task.CompletedTask;
						// Rebases the draft onto the latest revision and signature, so the next
						// save diffs against the server's current state while the typed values
						// stay.
						_current = latest.DeepClone();
						_revision = Json.Int(latest["revision"], 0);
						_savedSignature = EventValuesSignature(latest);
						// Only for an active event are place, zone, start and location overwritten
						// from the server. A place with a missing channelId matches places whose
						// ChannelId is null, and if no place matches, the current selection stays.
						if (Json.Str(latest["status"], "") == "active")
						{
							place.SelectedItem = _places.FirstOrDefault(p =>
								p.Kind == Json.Str(latest["kind"], "")
								&& p.ChannelId == (latest["channelId"] == null ? (int?)null : Json.Int(latest["channelId"], 0)))
								?? place.SelectedItem;
							zone.Text = Json.Str(latest["timeZone"], "");
							start.Text = ScheduledEventTime.Format(Json.Long(latest["startsAt"], 0L), zone.Text);
							location.Text = Json.Str(latest["location"], "");
						}
						_coverUncertain = false;
						_changedRemotely = false;
						conflict.Children.Clear();
						OnEventFocusChanged();
						state.Text = Localization.T("填写已保留，请检查后再次保存。");
						// _changedRemotely was just cleared, so only saving and authorization gate
						// the button here.
						save.IsEnabled = !_saving && _authorized;
						if (_cover != null) _cover.View.IsEnabled = _authorized && !_saving;
						return Task.CompletedTask;
					}, false);
				}
				else
				{
					state.Text = "";
				}
			}
			// Save stays disabled until an unresolved remote change is taken or rebased through
			// the conflict buttons.
			save.IsEnabled = _authorized && !_saving && !_changedRemotely;
			if (_cover != null) _cover.View.IsEnabled = _authorized && !_saving;
		}
		catch (Exception ex)
		{
			// Failures from a stale form or a superseded check are ignored. Only the current check
			// revokes authorization.
			if (IsCurrentSettingsForm(generation) && accessVersion == _accessVersion)
			{
				_authorized = false;
				save.IsEnabled = false;
				state.Text = Localization.T("无法核对活动权限：") + EventError(ex);
			}
		}
	}
}
