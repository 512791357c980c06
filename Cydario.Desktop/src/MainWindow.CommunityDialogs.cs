/*
 * Drives several dialog surfaces of the main window: creating a community, a hex colour picker
 * with preset swatches, a paged community audit log, joining by invite, and rendering directory
 * search results. Every async step re-checks a currency predicate after each await, so a reply
 * that arrives after the dialog, session or selected community has changed is dropped instead of
 * touching the window. The colour picker classes share one TextBox. Picker, swatch and highlight
 * all react to its text, and a syncing flag stops their updates from feeding back into each other.
 * The audit log and directory keep paging state (cursor, seen ids, entries) that a full reload
 * clears before new rows are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
	private sealed partial class CreateCommunityForm
	{
		internal async Task CreateCommunityAsync()
		{
			// The fixed accent "rose" is sent with every new community, and the description is
			// sent untrimmed.
			if (!context.ModalCurrent(owner)) return;
			var result = await api.Mutate("communities.create", new { name = name.Text.Trim(), description = description.Text, accent = "rose" });
			// After the mutation the community exists on the server, so the list is refreshed
			// while the session matches, even if the modal has closed. Selection and navigation
			// wait for the modal check below.
			if (!context.SameSession(owner)) return;
			await api.Refresh();
			if (!context.ModalCurrent(owner)) return;
			owner._communityId = Json.Int(result?["id"]);
			// Selection resolves to null when the refreshed list lacks the new id.
			owner.CommunityList.SelectedItem = owner._vm.Communities.FirstOrDefault(c => c.Id == owner._communityId);
			owner.CloseModal();
			owner.RenderHome();
		}
	}
	private sealed class HexColorPicker
	{
		public TextBox input;
		public bool syncing;
		public SaturationPalette palette;
		public Slider hue;
		internal void ApplyHexInput()
		{
			// Only the full "#RRGGBB" form is applied, so partial typing such as "#12A" leaves the
			// palette untouched until six digits are present.
			if (syncing || !System.Text.RegularExpressions.Regex.IsMatch(input.Text, "^#[0-9a-fA-F]{6}$")) return;
			// The syncing flag makes the hue slider's change event, which the new value raises,
			// return early in OnHueChanged instead of writing the hex box back.
			Color color = (Color)ColorConverter.ConvertFromString(input.Text); syncing = true; palette.SetColor(color); hue.Value = palette.Hue; syncing = false;
		}
		internal void UpdateHexFromPalette()
		{
			// Color.ToString() yields "#AARRGGBB", and removing two characters after '#' drops
			// alpha: "#FF12AB34" becomes "#12AB34". Setting Text raises TextChanged, which
			// ApplyHexInput ignores while syncing is set.
			if (syncing) return; syncing = true; input.Text = palette.Color.ToString().Remove(1, 2); syncing = false;
		}
		internal void OnHueChanged(object a, RoutedPropertyChangedEventArgs<double> b)
		{
			// The palette is redrawn before the hex box is updated, so both reflect the new hue.
			if (syncing) return; palette.Hue = hue.Value; palette.InvalidateVisual(); UpdateHexFromPalette();
		}

		internal void OnHexTextChanged(object a, TextChangedEventArgs b)
		{
			ApplyHexInput();
		}
	}
	
	private sealed class PresetSwatch
	{
		public string hex;
		public HexColorPicker picker;
		internal void OnSwatchClick(object a, RoutedEventArgs b)
		{
			// Assigning the text raises TextChanged, so the picker and swatch highlights update
			// through their own handlers.
			picker.input.Text = hex;
		}
	}
	
	private sealed class SwatchHighlight
	{
		public Button swatch;
		public PresetSwatch preset;
		internal void UpdateSelection()
		{
			// The match is case-insensitive, so typed "#d0b0df" still highlights a preset stored
			// in upper case. The thickness stays 2 in both cases and only the brush changes.
			swatch.BorderBrush = preset.picker.input.Text.Equals(preset.hex, StringComparison.OrdinalIgnoreCase) ? UiKit.Brush("#D0B0DF") : Brushes.Transparent; swatch.BorderThickness = new Thickness(2);
		}
		internal void OnHexTextChanged(object a, TextChangedEventArgs b)
		{
			UpdateSelection();
		}
	}
	private sealed class CommunityAuditLog
	{
		public ServerConnection connection;
		public MainWindow owner;
		public int account, communityId, generation;
		public bool loading;
		public JsonNode cursor;
		public long version;
		public TextBlock status;
		public Button more, refreshButton;
		public Func<JsonObject, Task<JsonNode>> query;
		public StackPanel rows;
		public HashSet<int> seen;
		/// <summary>
		/// Every field of the current window state must match the snapshot taken when the log was
		/// built, including that the settings overlay is visible and audit reading is still
		/// allowed.
		/// </summary>
		internal bool IsCurrent()
		{
			return connection == owner._server && owner._ownId == account && owner._communityId == communityId && generation == owner._settingsFormGeneration && owner.SettingsOverlay.Visibility == Visibility.Visible && owner.CanReadCommunityAudit;
		}
		internal async Task LoadAsync(bool append)
		{
			// A load is skipped while another runs, and appending is skipped once no cursor
			// remains.
			if (loading || !IsCurrent() || (append && cursor == null)) return;
			// Each load takes a new version number. A response is applied only if its number is
			// still the latest, so an older request finishing late cannot overwrite newer rows.
			long request = ++version; loading = true; status.Text = Localization.T("正在加载操作记录…"); more.IsEnabled = false; if (refreshButton != null) refreshButton.IsEnabled = false;
			JsonObject request_ = new JsonObject { ["communityId"] = communityId, ["limit"] = MessageHistoryPageLimit };
			// The cursor is deep-cloned because a JsonNode can have only one parent, so attaching
			// the stored node directly would throw.
			if (append && cursor != null) request_["cursor"] = cursor.DeepClone();
			try
			{
				// An injected query takes precedence. Otherwise a connected server is required,
				// and without one the load fails into the catch block below.
				var result = query != null ? await query(request_) : connection?.Connected == true ? await connection.QueryAsync("communities.getAudit", request_) : throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
				if (!IsCurrent() || request != version) return;
				var entries_ = result?["entries"] as JsonArray ?? throw new InvalidOperationException(Localization.T("服务器返回的操作记录无效。"));
				// A refresh clears rows, seen ids and cursor only after a valid reply arrives, so
				// a failed refresh keeps the old list.
				if (!append) { rows.Children.Clear(); seen.Clear(); cursor = null; }
				foreach (var e in entries_.OfType<JsonObject>())
				{
					// Ids of zero or below are skipped, and an id already in seen is skipped, so
					// overlapping pages never show the same entry twice.
					int id = Json.Int(e["id"]); if (id <= 0 || !seen.Add(id)) continue;
					StackPanel row = new StackPanel { Margin = new Thickness(0, 6, 0, 12) }; rows.Children.Add(row);
					row.Children.Add(UiKit.Text(CommunityAuditAction(Json.Str(e["action"])), 14, "#F2F3F5", true));
					// Actor falls back to the member id and then to a system or deleted-account
					// label. For example, an empty name with actorId 42 reads as the member label
					// followed by "42".
					string actor = SafeAuditText(Json.Str(e["actorName"])); if (actor.Length == 0) actor = Json.Int(e["actorId"]) > 0 ? Localization.T("成员") + " " + Json.Int(e["actorId"]) : Localization.T("系统或已删除账号");
					// 253,402,300,799,999 is the largest value
					// DateTimeOffset.FromUnixTimeMilliseconds accepts. Negative or larger times
					// show an unknown-time label instead of throwing.
					long when = Json.Long(e["createdAt"]); string time = when < 0 || when > 253_402_300_799_999 ? Localization.T("时间未知") : DateTimeOffset.FromUnixTimeMilliseconds(when).ToLocalTime().ToString("g");
					JsonNode channelValue = null; int channelId = Json.Int(e["channelId"]); if (channelId > 0) channelValue = owner._allChannels.FirstOrDefault(c => Json.Int(c["id"]) == channelId && Json.Int(c["communityId"]) == communityId);
					// The channel label uses the stored snapshot name first, then the live channel
					// of the same id and community, and finally the bare id.
					string channel = SafeAuditText(Json.Str(e["channelNameSnapshot"])); if (channel.Length == 0 && channelValue != null) channel = SafeAuditText(Json.Str(channelValue["name"])); if (channel.Length == 0 && channelId > 0) channel = channelId.ToString();
					row.Children.Add(UiKit.Text(actor + " · " + time + (channel.Length > 0 ? " · # " + channel : ""), 12, "#949BA4"));
				}
				// A missing nextCursor leaves the cursor null, which hides the load-more button in
				// the finally block.
				cursor = result["nextCursor"]?.DeepClone(); status.Text = seen.Count == 0 ? Localization.T("此服务器还没有可显示的操作记录。") : Localization.F("已显示 {0} 条记录", seen.Count);
			}
			catch (Exception ex)
			{
				if (!IsCurrent() || request != version) return;
				// Permission or not-found errors clear the list, so entries the user may no longer
				// see do not stay visible. Other errors keep the rows and only show the message.
				if (ex is RpcException { Code: "FORBIDDEN" or "NOT_FOUND" or "UNAUTHORIZED" }) { rows.Children.Clear(); seen.Clear(); cursor = null; }
				status.Text = Localization.T("操作记录暂时无法加载：") + UserError.Format(ex);
			}
			finally
			{
				// Controls are restored only by the request that is still current. When a reset
				// has bumped the version, ResetForPermissionCheck has already cleared loading.
				if (IsCurrent() && request == version) { loading = false; more.IsEnabled = true; if (refreshButton != null) refreshButton.IsEnabled = true; more.Visibility = cursor == null ? Visibility.Collapsed : Visibility.Visible; }
			}
		}

		internal Task RefreshAsync()
		{
			return LoadAsync(false);
		}

		internal Task LoadMoreAsync()
		{
			return LoadAsync(true);
		}
		internal void ResetForPermissionCheck()
		{
			if (generation != owner._settingsFormGeneration) return;
			// Bumping the version makes any in-flight load discard its result and skip its finally
			// block.
			version++;
			loading = false;
			if (refreshButton != null) refreshButton.IsEnabled = true;
			rows.Children.Clear(); seen.Clear(); cursor = null; more.Visibility = Visibility.Collapsed;
			status.Text = Localization.T("正在重新核对管理权限…");
		}
		internal async Task RecheckAsync()
		{
			if (generation != owner._settingsFormGeneration || owner.SettingsOverlay.Visibility != Visibility.Visible) return;
			// When the permission is gone, the old rows are removed and a no-permission message is
			// shown instead of loading.
			if (!IsCurrent()) { rows.Children.Clear(); more.Visibility = Visibility.Collapsed; status.Text = Localization.T("当前没有此服务器的操作记录权限。"); return; }
			await LoadAsync(false);
		}
	}
	private sealed class InviteJoinForm
	{
		public Func<bool> externalCurrent;
		public SurfaceContext context;
		public MainWindow owner;
		public TextBox invite;
		public Func<string, Task<bool>> acceptTemporary;
		public AdminFormApi api;
		public bool preserveWorkspace;
		internal bool IsCurrent()
		{
			// With no external predicate, only the modal check applies.
			return (externalCurrent?.Invoke() ?? true) && context.ModalCurrent(owner);
		}
		internal async Task AcceptInviteAsync()
		{
			if (!IsCurrent()) return; var target = owner.ExtractInvite(invite.Text);
			// The join is abandoned if the preliminary accept fails or the invite text changed
			// while it awaited, so the code that is joined is always the one still in the box.
			if (!await acceptTemporary(target) || !IsCurrent() || target != owner.ExtractInvite(invite.Text)) return;
			var accepted = await api.Mutate("communities.join", new { code = target });
			if (!IsCurrent()) return;
			await api.Refresh();
			if (!IsCurrent()) return;
			if (!owner.ShowInviteTargetPreview(accepted, null, externalCurrent))
			{
				if (preserveWorkspace) owner.ShowAcceptedInviteWithoutVoiceTarget(true);
				else
				{
					// The join reply may be a bare community id or an object carrying communityId.
					// Both forms are handled.
					owner._communityId = accepted is JsonValue ? Json.Int(accepted) : Json.Int(accepted?["communityId"]);
					owner.CommunityList.SelectedItem = owner._vm.Communities.FirstOrDefault(c => c.Id == owner._communityId);
					owner.CloseModal();
					owner.RenderHome();
				}
			}
		}
		internal bool IsSelectedCommunity(CommunityItem c)
		{
			return c.Id == owner._communityId;
		}
	}
	
	private sealed class GuardedAction
	{
		public Func<bool> current;
		public Func<Task> action;
		public MainWindow owner;
		internal async Task RunAsync()
		{
			if (!current()) return;
			// Errors are reported only while the predicate still holds, so a failure after the
			// surface closed stays silent.
			try { await action(); } catch (Exception ex) { if (current()) owner.Notice(UserError.Format(ex), NoticeKind.Error); }
		}

		internal async void OnClick(object a, RoutedEventArgs b)
		{
			await RunAsync();
		}
	}
	private sealed partial class CommunityDirectorySearch
	{
		public SurfaceContext context;
		public MainWindow owner;
		public Border host;
		public long account;
		public string server;
		public int channel;
		public int navigation;
		public int settings;
		public Button search;
		public bool busy;
		public Button more;
		public int? cursor;
		public Dictionary<int, JsonObject> entries;
		public StackPanel results;
		public TextBox query;
		public bool supplied;
		public ManagementApi api;
		public int queryRevision;
		public int activeRevision;
		public bool pendingSearch;
		public TextBlock status;
		public DispatcherTimer debounce;

		internal bool IsCurrent()
		{
			// Each snapshot field must equal the window's current value, so a change of modal
			// host, account, server, channel, navigation or settings generation makes the surface
			// stale.
			return context.ModalCurrent(owner) && host == owner._modalHost && account == owner._cloudAccountGeneration && server == owner._settings.Server && channel == owner._channelId && navigation == owner._socialNavigationGeneration && settings == owner._settingsFormGeneration;
		}

		internal void UpdateButtons()
		{
			if (search != null) search.IsEnabled = !busy;
			// Load-more is enabled only when idle and a cursor exists.
			if (more != null) more.IsEnabled = !busy && cursor != null;
		}

		internal void ClearResults()
		{
			cursor = null;
			entries.Clear();
			results.Children.Clear();
			UpdateButtons();
		}
		internal void RenderResults()
		{
			results.Children.Clear();
			// The whole list is rebuilt from the entries dictionary, which keeps one card per id
			// in insertion order.
			foreach (var entry in entries.Values)
			{
				CommunityDirectoryEntry item = new CommunityDirectoryEntry();
				item.search = this;
				StackPanel card = new();
				item.id = Json.Int(entry["id"]);
				JsonNode banner = entry["banner"];
				if (banner != null) card.Children.Add(new RemoteImage { File = banner, Height = 120, Stretch = Stretch.UniformToFill });
				JsonNode icon = entry["icon"];
				if (icon != null) card.Children.Add(new RemoteImage { File = icon, Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.UniformToFill });
				card.Children.Add(UiKit.Text(Json.Str(entry["name"]), 16, "#F2F3F5"));
				card.Children.Add(UiKit.Text(Json.Str(entry["description"]), 12, "#F2F3F5"));
				card.Children.Add(UiKit.Text(Localization.F("{0} 位成员", Json.Int(entry["memberCount"])), 11, "#F2F3F5"));
				// The joined badge shows when the server reports membership or when item.IsJoined
				// matches one of the local communities.
				if (Json.Bool(entry["isMember"]) || owner._vm.Communities.Any(item.IsJoined)) card.Children.Add(UiKit.Text(Localization.T("已加入"), 12, "#23A55A"));
				owner.DirectoryActionButton(card, Localization.T("查看服务器"), () => IsCurrent() && !busy, item.OpenDetailAsync, false);
				results.Children.Add(UiKit.Card(card));
			}
			// An empty dictionary shows a "nothing found" message instead of a blank panel.
			if (entries.Count == 0) results.Children.Add(UiKit.Text(Localization.T("没有找到公开服务器。"), 14, "#F2F3F5"));
		}
	}
}
