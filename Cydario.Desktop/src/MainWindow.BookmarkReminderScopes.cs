/*
 * Nested helper classes of the main window that hold the state each UI handler needs. Screen-share
 * choices are copied from the selection controls into picker and passed to picker.start. The reminder,
 * snooze and bookmark-card scopes first check that the window still shows the account, channel,
 * bookmark set and reminder they captured. The reminder editor turns a local date and time into
 * Unix milliseconds, and the image-cache scope reports and clears cache usage. The handlers share
 * the window's _modalBusy, _modalHost, _bookmarks and _bookmarkBusy, and async handlers set a busy
 * flag or disable controls before awaiting and restore them in finally blocks.
 */
using Cydario.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Cydario.Desktop {
public partial class MainWindow : Window {
private sealed partial class ScreenShareOptionsScope
{
	internal void ApplyScreenChoice()
	{
		picker.height = (int)quality.SelectedItem;
		picker.fps = (int)frames.SelectedItem;
		// The selected rate is multiplied by 1000, so a selection of 2500 is stored as 2500000.
		picker.kbps = (int)rate.SelectedItem * 1000;
		picker.audio = sound.IsChecked == true;
		picker.adaptive = adapt.IsChecked == true;
		// advancedSharing may be null; in that case advanced is false.
		picker.advanced = advancedSharing!=null && advancedSharing.IsChecked == true;
	}

	internal Task ApplyAsync()
	{
		// ApplyScreenChoice runs first so that picker.dwc sees the current selections.
		ApplyScreenChoice();picker.dwc();
		return Task.CompletedTask;
	}

	internal async Task BeginScreenSharingAsync()
	{
		// This throws before the busy flag is touched, so a failed check leaves no state behind.
		if(!picker.IsCurrent())throw new InvalidOperationException(Localization.T("当前会话已变化。"));
		// A second click while a modal operation is running is ignored.
		if (picker.owner._modalBusy) return;
		// The panel and back button stay disabled, and begin shows the in-progress label, until
		// the finally block resets them.
		ApplyScreenChoice();picker.owner._modalBusy=true;picker.panel.IsEnabled=false;back.IsEnabled=false;begin.Content=Localization.T("正在开始共享…");
		try
		{
			try
			{
				await picker.start(new ScreenShareChoice(picker.selected,picker.height,picker.fps,picker.kbps,picker.adaptive,picker.audio,picker.advanced,picker.preference));
				// After success, the busy flag is cleared and the modal closed only if IsCurrent still
				// returns true.
				if(picker.IsCurrent()){picker.owner._modalBusy=false;picker.owner.CloseModal();}
			}
			catch(Exception ex){if(picker.IsCurrent())UiKit.ShowError(picker.panel,ex);}
		}
		finally
		{
			picker.panel.IsEnabled=true;back.IsEnabled=true;begin.Content=Localization.T("开始共享");
			// The busy flag is cleared only while this host is still the modal host, so a newer
			// modal's flag is not reset; the modal is closed here if IsCurrent is now false.
			if(ReferenceEquals(picker.host,picker.owner._modalHost)){picker.owner._modalBusy=false;if(!picker.IsCurrent())picker.owner.CloseModal();}
		}
	}
}

private sealed class ScreenShareModeScope
{
	public ComboBox modes;
	public ScreenShareOptionsScope options;
	internal void UpdateModes()
	{
		// The mode list is enabled only while advanced sharing is checked, and it is shown at half
		// opacity otherwise.
		modes.IsEnabled=options.advancedSharing.IsChecked==true;
		modes.Opacity=modes.IsEnabled?1:.5;
	}
	internal void AdvancedChecked(object sender,RoutedEventArgs e)=>UpdateModes();
	internal void AdvancedUnchecked(object sender,RoutedEventArgs e)=>UpdateModes();
	/// <summary>
	/// The preference stored here is later passed into ScreenShareChoice by
	/// BeginScreenSharingAsync.
	/// </summary>
	internal void ModeChanged(object sender,SelectionChangedEventArgs e)=>options.picker.preference=(string)modes.SelectedValue;
}

private sealed class BookmarkReminderScope
{
	public Func<bool> messageCurrent;
	public SurfaceContext context;
	public MainWindow owner;
	public long account;
	public int channel;
	public MessageBookmarks state;
	public BookmarkReminder expected;
	public int id;
	/// <summary>
	/// A null messageCurrent counts as true. If id is no longer in Reminders, the lookup yields the
	/// default value, so the check passes only if expected is also the default.
	/// </summary>
	internal bool IsCurrent()=>(messageCurrent?.Invoke()??true)&&context.SameScope(owner)&&account==owner._cloudAccountGeneration&&channel==owner._channelId&&ReferenceEquals(state,owner._bookmarks)&&Equals(expected,state.Reminders.GetValueOrDefault(id));
	internal void Edit(object sender,RoutedEventArgs e)
	{
		if(IsCurrent())owner.ShowBookmarkReminderEditor(id,null);
	}
	internal async void Clear(object sender,RoutedEventArgs e)
	{
		if(!IsCurrent())return;
		// IsCurrent is passed on to SetBookmarkReminderAsync, so the same check is available after
		// the await.
		await owner.Safe(ClearReminderAsync);
	}
	internal Task ClearReminderAsync()=>owner.SetBookmarkReminderAsync(id,null,null,IsCurrent);
}

private sealed class BookmarkSnoozeScope
{
	public long duration;
	public BookmarkReminderScope reminder;
	internal async void Snooze(object sender,RoutedEventArgs e)
	{
		if(!reminder.IsCurrent())return;
		await reminder.owner.Safe(SnoozeReminderAsync);
	}
	/// <summary>
	/// The due time is StatusNow plus duration; for example, a duration of 600000 gives
	/// StatusNow+600000.
	/// </summary>
	internal Task SnoozeReminderAsync()=>reminder.owner.SetBookmarkReminderAsync(reminder.id,StatusNow+duration,null,reminder.IsCurrent);
}

private sealed class BookmarkCardScope
{
	public SurfaceContext context;
	public MainWindow owner;
	public long account;
	public MessageBookmarks state;
	public StackPanel card;
	public BookmarkReminder reminder;
	public int id;
	public WrapPanel actions;
	internal bool IsCurrent()
	{
		// The card counts as current only while the drawer, account and bookmark set are
		// unchanged, the card is still inside _inboxBody, and the reminder equals the captured
		// one. A null _inboxBody gives false.
		if(context.DrawerCurrent(owner)&&account==owner._cloudAccountGeneration&&ReferenceEquals(state,owner._bookmarks))
		{
			if(owner._inboxBody?.IsAncestorOf(card)??false)return Equals(reminder,state.Reminders.GetValueOrDefault(id));
		}
		return false;
	}
	internal void AddAction(string label,Func<Task> action)
	{
		var click=new BookmarkActionScope{card=this,action=action};
		var button=new Button{Content=label,Padding=new Thickness(7,4,7,4),Margin=new Thickness(0,0,6,0)};
		// The button state comes from _bookmarkBusy when the button is created; it does not follow
		// later changes.
		button.IsEnabled=!owner._bookmarkBusy.Contains(id);
		button.Click+=click.Click;
		actions.Children.Add(button);
	}
	internal Task EditAsync()
	{
		owner.ShowBookmarkReminderEditor(id,null);
		return Task.CompletedTask;
	}
	internal Task ClearAsync()=>owner.SetBookmarkReminderAsync(id,null,null,IsCurrent);
	/// <summary>
	/// This is a fixed snooze of 600_000 added to StatusNow.
	/// </summary>
	internal Task SnoozeAsync()=>owner.SetBookmarkReminderAsync(id,StatusNow+600_000,null,IsCurrent);
	internal Task ChangeAsync()
	{
		owner.ShowBookmarkReminderEditor(id,null);
		return Task.CompletedTask;
	}
}

private sealed class BookmarkActionScope
{
	public Func<Task> action;
	public BookmarkCardScope card;
	internal async void Click(object sender,RoutedEventArgs e)
	{
		if(!card.IsCurrent())return;
		// The whole action row is disabled during the await and is enabled again only if the card
		// is still current.
		card.actions.IsEnabled=false;
		try{await card.owner.Safe(action);}
		finally{if(card.IsCurrent())card.actions.IsEnabled=true;}
	}
}

private sealed class BookmarkReminderEditorScope
{
	public SurfaceContext context;
	public MainWindow owner;
	public MessageBookmarks bookmarks;
	public string server;
	public TextBlock error;
	public Button save;
	public ComboBox date;
	public TextBox time;
	public Func<int,long?,Task> saveReminder;
	public int id;
	public Border host;
	internal bool IsCurrent()=>context.ModalCurrent(owner)&&ReferenceEquals(bookmarks,owner._bookmarks)&&server==owner._settings.Server;
	internal async void Save(object sender,RoutedEventArgs e)
	{
		if(!IsCurrent()||owner._modalBusy)return;
		// The error text is cleared and the modal marked busy before any validation, so the
		// finally block always has state to undo.
		error.Text="";owner._modalBusy=true;save.IsEnabled=false;bool close=false;
		try
		{
			// The time must match HH:mm exactly: "09:30" parses, "9:30" does not.
			if(date.SelectedItem is not DateTime day||!TimeOnly.TryParseExact(time.Text,"HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out var clock))throw new ArgumentException(Localization.T("请选择日期，并按 HH:mm 输入时间。"));
			var local = DateTime.SpecifyKind(day.Date+clock.ToTimeSpan(),DateTimeKind.Local);
			// Local times skipped by a daylight-saving jump are rejected.
			if(TimeZoneInfo.Local.IsInvalidTime(local))throw new ArgumentException(Localization.T("该时间因夏令时不存在，请选择其他时间。"));
			// For an ambiguous time the larger offset is used, which is the earlier instant. For
			// example, 01:30 at +01:00 is 00:30 UTC, while at +00:00 it is 01:30 UTC.
			long due=TimeZoneInfo.Local.IsAmbiguousTime(local)?new DateTimeOffset(DateTime.SpecifyKind(local,DateTimeKind.Unspecified),TimeZoneInfo.Local.GetAmbiguousTimeOffsets(local).Max()).ToUnixTimeMilliseconds():new DateTimeOffset(local).ToUnixTimeMilliseconds();
			long now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			// 2_592_000_000 ms is 30 × 86_400_000, so the due time must be after now and at most
			// 30 days ahead.
			if(due<=now||due>now+2_592_000_000L)throw new ArgumentException(Localization.T("请选择未来 30 天内的时间。"));
			// When saveReminder is supplied it replaces the default save through
			// SetBookmarkReminderAsync.
			if(saveReminder!=null)await saveReminder(id,due);
			else await owner.SetBookmarkReminderAsync(id,due,null,IsCurrent);
			close=true;
		}catch(Exception ex){if(IsCurrent())error.Text=UserError.Format(ex);AppLog.Write("bookmark-reminder",ex.Message);}
		finally{if(ReferenceEquals(owner._modalHost,host))owner._modalBusy=false;save.IsEnabled=IsCurrent();}
		// The modal closes and the bookmarks panel opens only after a successful save while the
		// editor is still current.
		if(close&&IsCurrent()){owner.CloseModal();owner.ShowInboxPanel("bookmarks");}
	}
}

private sealed class ImageCacheScope
{
	public TextBlock usage;
	public TextBlock status;
	internal void Refresh()
	{
		var usageSample=MediaStore.ImageCacheUsage();
		// Item1 is divided by 1048576 to give MiB; for example, 5242880 is shown as 5.00. The 256
		// MiB figure is fixed text.
		usage.Text=$"{Localization.T("图片缓存")}: {usageSample.Item1/1048576d:F2} MiB / 256 MiB · {usageSample.Item2} {Localization.T("个文件")}";
	}
	internal Task ClearAsync()
	{
		// Refresh runs after clearing, so the usage line shows the post-clear sample.
		MediaStore.ClearImageCache();Refresh();status.Text=Localization.T("图片缓存已清理。后续浏览图片时会重新缓存。");
		return Task.CompletedTask;
	}
	internal Task RefreshAsync()
	{
		Refresh();
		return Task.CompletedTask;
	}
}

private sealed partial class CategoryPermissionsScope
{
	public int generation;
	public MainWindow owner;
	public ServerConnection connection;
	public int account;
	public int community;
	public int categoryId;
	public string name;
	public Func<Task<JsonNode>> query;
	public Func<JsonObject,Task> save;
	public ComboBox kind;
	public StackPanel checks;
	public ComboBox target;
	public JsonObject template;
	public JsonNode data;
	public CheckBox privateChannel;
	internal bool IsCurrent()=>generation==owner._drawerGeneration&&ReferenceEquals(connection,owner._server)&&account==owner._ownId&&community==owner._communityId;
	internal Task ReloadAsync()=>owner.ShowCategoryPermissionsAsync(categoryId,name,query,save);
	/// <summary>
	/// Index 0 maps to everyone, 1 to community, 2 to user, and any other index, including -1, maps
	/// to role.
	/// </summary>
	internal string SelectedKind()=>kind.SelectedIndex switch{0=>"everyone",1=>"community",2=>"user",_=>"role"};
	internal void ShowFields()
	{
		// A new PermissionTargetScope is built on each call, and the old selectors are cleared before new ones are
		// added.
		var scope=new PermissionTargetScope{editor=this};
		checks.Children.Clear();
		scope.selected=target.SelectedItem as Choice;
		if(scope.selected==null)return;
		scope.targetKind=SelectedKind();
		scope.targets=template["targets"] as JsonArray??new JsonArray();
		// If targets was missing, the new array is stored in template, so later edits through
		// scope.targets land in the template.
		if(template["targets"]==null)template["targets"]=scope.targets;
		var node=scope.targets.OfType<JsonObject>().FirstOrDefault(scope.MatchesTarget);
		// Everyone uses template["everyone"]; other kinds use the matching node's permissions,
		// which is null when no node matches.
		var permission=scope.targetKind=="everyone"?template["everyone"]:node?["permissions"];
		foreach(var key in owner.EditableChannelPermissionKeys())
		{
			var entry=new PermissionEntryScope{targetScope=scope,permission=key};
			var field=new PermissionFieldScope{entry=entry};
			var value=Cydario.Core.Json.Arr(permission).FirstOrDefault(entry.MatchesPermission);
			// With no entry the first label is selected. Otherwise allow decides between the
			// second and third labels, and a missing allow reads as false, giving the third.
			field.choice=UiKit.Select<string>(checks,BasePermissionLabel(entry.permission),new[]{Localization.T("继承"),Localization.T("允许"),Localization.T("拒绝")},value==null?Localization.T("继承"):Cydario.Core.Json.Bool(value["allow"],false)?Localization.T("允许"):Localization.T("拒绝"));
			field.choice.SelectionChanged+=field.Choice_SelectionChanged;
		}
	}
	internal void ShowOptions()
	{
		string selectedKind=SelectedKind();
		Choice[] choices;
		switch(selectedKind)
		{
			case "everyone":choices=new[]{new Choice(0,"@everyone")};break;
			case "user":choices=Cydario.Core.Json.Arr(data["memberIds"]).Select(ToMemberChoice).ToArray();break;
			default:
				// The community kind lists data["roles"]; the role kind lists the bootstrap roles,
				// which are null when _bootstrap is null.
				var roles=selectedKind=="community"?data["roles"]:owner._bootstrap?["roles"];
				// A missing role id becomes 0 and a missing name becomes an empty string.
				choices=Cydario.Core.Json.Arr(roles).OfType<JsonObject>().Select(role=>new Choice(Cydario.Core.Json.Int(role["id"],0),Cydario.Core.Json.Str(role["name"],""))).ToArray();
				break;
		}
		target.ItemsSource=choices;
		target.SelectedIndex=0;
	}
}
}}
