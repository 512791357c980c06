/*
 * Loads a discussion thread's state from the server, applies updates to it and builds its
 * context-menu entries. RefreshAsync discards responses that a newer read or a permission change
 * has overtaken. UpdateAsync sends a mutation carrying the loaded revision, then refreshes and
 * rethrows any failure. ThreadManagementMenu and ThreadTagMenu read the loaded state to build
 * follow, archive, lock and tag items, and route every change through UpdateAsync. The other
 * classes check that the window's scope, server and account are still the same before they act, or
 * match group rows.
 */
using Cydario.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Formats.Asn1;
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using static Cydario.Core.Localization;
namespace Cydario.Desktop;
public partial class MainWindow {
	private sealed partial class sv {
		internal async Task RefreshAsync() {
			// Skipped while an update is running, because UpdateAsync refreshes on its own once it
			// clears updating.
			if(!flg()||updating)return;
			// Bumping the counter makes any earlier read that is still running discard its result.
			// If reads 4 and 5 overlap, only read 5's response is applied.
			readVersion++;
			int version=readVersion;long permissionRevision=flb._messageChannelPermissionRevision;
			// State is replaced only if no newer read has started, the permission revision is
			// unchanged and flg still holds. A response that fli rejects is turned into an error
			// and shown through the catch.
			try{var current=await scope.Query("threads.getState",new JsonObject{["messageId"]=messageId});if(version!=readVersion||permissionRevision!=flb._messageChannelPermissionRevision||!flg())return;if(!fli(current))throw new InvalidOperationException(T("讨论暂时无法加载。"));state=current;flj();}
			catch(Exception error){if(version!=readVersion||permissionRevision!=flb._messageChannelPermissionRevision||!flg())return;ShowError(error);}
		}
		internal async Task UpdateAsync(JsonObject changes) {
			if(!flg()||updating)return;
			updating=true;
			// Changing the lock bumps readVersion so that a read already in flight with the old
			// lock state is dropped. Reply access stays off until the refresh.
			if(changes.ContainsKey("locked")){readVersion++;flb.SetThreadReplyAccess(messageId,false);}
			// Requires loaded state. The server is sent the revision this client last saw.
			changes["messageId"]=messageId;changes["expectedRevision"]=Json.Int(state!["revision"]);
			Exception? failure=null;
			try{await connection.MutateAsync("threads.updateState",changes);}
			catch(Exception error){failure=error;}
			// updating must be cleared first, because RefreshAsync returns early while it is set.
			// A failure is rethrown only after the refresh, keeping its original stack trace.
			updating=false;if(flg())await RefreshAsync();if(failure!=null)ExceptionDispatchInfo.Capture(failure).Throw();
		}
		internal void ShowError(Exception error) {
			// A deleted thread is handed to root-deletion handling instead of showing error text
			// or a retry item.
			if(error is RpcException rpc&&rpc.Code=="NOT_FOUND"&&error.Message=="Thread not found"){flb.HandleOpenThreadRootDeletion(channelId,messageId);return;}
			flb.SetThreadReplyAccess(messageId,false);flh(UserError.Format(error));
			// After an error, the management menu offers only a retry.
			scope.PopulateManagement=AddRetryMenu;
		}
		/// <summary>
		/// The delegate is cached in flf, so the same instance is reused on every menu build.
		/// </summary>
		internal void AddRetryMenu(ContextMenu menu) {AddMenu(menu,T("重试"),flf??=Retry);}
		internal async void Retry() {await flb.Safe(RefreshAsync);}
	}

	private sealed class ThreadManagementMenu {
		public sv thread = default!;
		public bool archived;
		public bool locked;
		public Func<Task>? archiveTask;
		public Action? archiveAction;
		public Func<Task>? lockTask;
		public Action? lockAction;
		public ThreadManagementMenu() {
		}

		internal void Populate(ContextMenu menu) {
			var tagMenu = new ThreadTagMenu{owner=this};
			// No thread items are added while an update runs or when flg fails.
			if(!thread.flg()||thread.updating)return;
			menu.Items.Add(new Separator());
			AddMenu(menu,Json.Bool(thread.state!["following"])?T("取消关注讨论"):T("关注讨论"),thread.fld??=thread.flk);
			// Archive and tags need canManage or canEdit. Locking needs canManage.
			if(!Json.Bool(thread.state!["canManage"])&&!Json.Bool(thread.state["canEdit"]))return;
			AddMenu(menu,archived?T("恢复讨论"):T("归档讨论"),archiveAction??=ToggleArchive);
			if(Json.Bool(thread.state["canManage"]))AddMenu(menu,locked?T("解除锁定"):T("锁定讨论"),lockAction??=ToggleLock);
			var selected = Json.Arr(thread.state["tags"]).Select(t=>Json.Str(t)).ToHashSet();
			var forum = thread.flb._allChannels.FirstOrDefault(thread.fle??=thread.flm);
			var tags = new MenuItem{Header=T("帖子标签")};
			tagMenu.boxes = new List<(string id, MenuItem item)>();
			// Moderated tags stay disabled unless the user can manage. Items remain open on click
			// so that several tags can be toggled before saving.
			foreach(var t in (forum==null?null:Json.Arr(forum["forumTags"]))??new JsonArray()){if(t==null)continue;var id=Json.Str(t["id"]);var item=new MenuItem{Header=Json.Str(t["name"]),IsCheckable=true,IsChecked=selected.Contains(id),StaysOpenOnClick=true,IsEnabled=Json.Bool(thread.state!["canManage"])||!Json.Bool(t["moderated"])};tags.Items.Add(item);tagMenu.boxes.Add((id,item));}
			// A forum with no tags gets no tag submenu.
			if(tagMenu.boxes.Count==0)return;
			var save = new MenuItem{Header=T("保存帖子标签")};save.Click+=tagMenu.OnSaveClick;
			tags.Items.Add(new Separator());tags.Items.Add(save);
			menu.Items.Add(tags);
		}
		internal async void ToggleArchive() {await thread.flb.Safe(archiveTask??=ToggleArchiveAsync);}
		internal Task ToggleArchiveAsync() {
			// The request asks for the opposite of the archived flag the menu was built with.
			return thread.UpdateAsync(new JsonObject{["archived"]=!archived});
		}
		internal async void ToggleLock() {await thread.flb.Safe(lockTask??=ToggleLockAsync);}
		internal Task ToggleLockAsync() {
			return thread.UpdateAsync(new JsonObject{["locked"]=!locked});
		}
	}

	private sealed class ThreadTagMenu {
		public List<(string id, MenuItem item)> boxes = default!;
		public ThreadManagementMenu owner = default!;
		public Func<Task>? saveTask;
		public ThreadTagMenu() {
		}

		internal async void OnSaveClick(object sender, RoutedEventArgs e) {
			await owner.thread.flb.Safe(saveTask??=SaveAsync);
		}

		internal Task SaveAsync() {
			// Sends the full set of checked tag ids, which is an empty array when nothing is
			// checked.
			return owner.thread.UpdateAsync(new JsonObject{["tags"]=new JsonArray(boxes.Where(b=>b.item.IsChecked).Select(b=>(JsonNode?)JsonValue.Create(b.id)).ToArray())});
		}
	}

	private sealed class GroupChannelMatch {
		public int channelId;
		public GroupChannelMatch() {
		}

		/// <summary>
		/// A null row never matches. Both the channel id and the kind "group" must agree.
		/// </summary>
		internal bool Matches(JsonNode? row) => row!=null&&Json.Int(row["channelId"])==channelId&&Json.Str(row["kind"])=="group";
	}

	private sealed partial class th {
		public long account;
		public long modal;
		public bool invalid;
		public bool busy;
		public TextBox? name;
		public ListBox? list;
		public TextBlock? error;
		public Button? create;
		public GroupApi api = default!;
		public DispatcherTimer timer = default!;
		public MainWindow.SurfaceContext context = default!;
		public MainWindow owner = null!;
		public string server = null!;
		public Func<int, bool>? isCurrentRequest;
		public th() {
		}
		/// <summary>
		/// Stale once the session, server or cloud account generation changes.
		/// </summary>
		internal bool IsCurrent() => context.SameSession(owner) &&
			server==owner._settings.Server && account==owner._cloudAccountGeneration;
	}
}
