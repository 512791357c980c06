/*
 * Hosts a bundled local web page inside an embedded WebView2 control and acts as its only bridge
 * to the host. InitializeAsync checks resources, optionally probes server access, creates the
 * browser, and waits for the page's ready and initialized handshake before revealing it.
 * MessageReceived forwards the page's read, write, signal and library calls to the rpc delegate
 * and runs save-dialog exports, while the avatar methods push seat pictures back. Each renderer is
 * tied to _rendererLifetime and to being the current _web, so callbacks from a replaced one fall
 * silent.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using HtmlAgilityPack;
using Cydario.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace Cydario.Desktop;

/// <summary>
/// A Grid that layers the browser under a startup panel; the panel covers it until the page reports
/// it is initialized, and reappears with a retry button on failure.
/// </summary>
public sealed class TacticsBoardView : Grid, IDisposable {
	/// <summary>
	/// Files that must exist in the resource folder before the board renderer starts; any one
	/// missing aborts startup with FileNotFoundException.
	/// </summary>
	static readonly string[] TacticsStartupFiles =
	[
		"index.html", "board.css", "browser-host.js", "ship-symbols.js", "kots19/catalog.js",
		"legacy-import.js", "board.js", "editor.js", "maps.json"
	];
	/// <summary>
	/// Same check for activity games, used whenever _game is set.
	/// </summary>
	static readonly string[] ActivityStartupFiles =
	[
		"index.html", "style.css", "holdem.css", "browser-host.js", "holdem.js", "app.js"
	];
	/// <summary>
	/// Null means the tactics board, otherwise one of the three names the constructor accepts; it
	/// picks the origin, folder, startup files and which messages are allowed.
	/// </summary>
	readonly string _game;
	/// <summary>
	/// Virtual host served from ResourceFolder; navigations and messages are trusted only from this
	/// origin's /index.html.
	/// </summary>
	string Origin => _game is null ? "https://cydario-tactics.local" : "https://cydario-activities.local";
	string ResourceFolder => _game is null ? "tactics-board" : "channel-activities";
	readonly bool _checkAccessOnOpen;
	WebView2CompositionControl _web;
	readonly TextBlock _startupStatus;
	readonly Button _retry;
	readonly Border _startupPanel;
	readonly Button _installRuntime;
	/// <summary>
	/// Completion for the current startup attempt; callbacks compare against it so results from an
	/// older attempt are ignored. Null outside InitializeAsync.
	/// </summary>
	TaskCompletionSource _startup;
	bool _starting;
	/// <summary>
	/// Set once the page's first ready is accepted, while _rendererReady is set once it sends
	/// initialized; both reset on failure.
	/// </summary>
	bool _initializingRenderer;
	bool _rendererReady;
	/// <summary>
	/// Activity write sent but not yet acknowledged by the page; it is resent in init and blocks
	/// writes with a different operationId.
	/// </summary>
	JsonObject _pendingActivity;
	readonly Func<string,JsonNode,CancellationToken,Task<JsonNode>> _rpc;
	readonly Func<int,CancellationToken,Task<string>> _avatar;
	/// <summary>
	/// Avatar data per user id with an expiry: 30 seconds after a fetch succeeds, 10 after it
	/// fails.
	/// </summary>
	readonly Dictionary<int,(string Data,DateTimeOffset Expires)> _avatars;
	readonly HashSet<int> _avatarPending;
	/// <summary>
	/// Seat user ids from the latest result, at most six; avatars outside it are dropped and late
	/// fetches for them ignored.
	/// </summary>
	HashSet<int> _avatarSeats;
	readonly CancellationTokenSource _lifetime;
	CancellationTokenSource _rendererLifetime;
	readonly int _channel;
	readonly string _account;
	readonly int? _accountUserId;
	bool _disposed;
	bool _exporting;
	/// <summary>
	/// Bumped on every visibility change, so an export is abandoned if the view was hidden at any
	/// point, even if shown again.
	/// </summary>
	long _exportVisibilityRevision;
	/// <summary>
	/// Non-export requests awaiting a reply; at most four run at once.
	/// </summary>
	int _inflight;
	string _lastTheme;
	/// <summary>
	/// Placeholder renderer that takes no input or focus until startup succeeds.
	/// </summary>
	static WebView2CompositionControl CreateLoadingRenderer(){ var web=new WebView2CompositionControl{IsEnabled=false,IsHitTestVisible=false,Focusable=false}; return web; }

	public TacticsBoardView(int channel,string account,
		Func<string,JsonNode,CancellationToken,Task<JsonNode>> rpc,string game=null,
		Func<int,CancellationToken,Task<string>> avatar=null,bool checkAccessOnOpen=false,
		int? accountUserId=null){
		_retry=new Button{Visibility=Visibility.Collapsed,Margin=new(0,12,0,0),HorizontalAlignment=HorizontalAlignment.Left};
		_startupStatus=new TextBlock{TextWrapping=TextWrapping.Wrap};
		_installRuntime=new Button{Visibility=Visibility.Collapsed,Margin=new(0,8,0,0)};
		_avatars=new Dictionary<int,(string,DateTimeOffset)>();
		_avatarPending=[];_avatarSeats=[];
		_lifetime=new();_rendererLifetime=new();
		// Only null or these three game names are accepted.
		if(game is not (null or "xiangqi" or "doudizhu" or "holdem"))
			throw new ArgumentException("Unknown activity",nameof(game));
		_game=game;
		_avatar=avatar;
		_checkAccessOnOpen=checkAccessOnOpen;
		_accountUserId=accountUserId;
		_channel=channel;_account=account;_rpc=rpc;
		_startupStatus.SetResourceReference(TextBlock.ForegroundProperty,"TextBrush");
		AutomationProperties.SetLiveSetting(_startupStatus,AutomationLiveSetting.Polite);
		_retry.Content=Localization.T("重试");
		_retry.SetResourceReference(FrameworkElement.StyleProperty,"QuietButton");
		// Retry reruns the whole startup; InitializeAsync ignores clicks while an attempt is
		// running.
		_retry.Click+=async(_,_)=>await InitializeAsync();
		_installRuntime.Content=Localization.T("打开微软下载页面");
		_installRuntime.HorizontalAlignment=HorizontalAlignment.Left;
		_installRuntime.SetResourceReference(FrameworkElement.StyleProperty,"QuietButton");
		_installRuntime.Click+=(_,_)=>{try{Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/"){UseShellExecute=true});}
			catch(Exception ex){_startupStatus.Text=UserError.Format(ex);}};
		var panel=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
		panel.Children.Add(_startupStatus);panel.Children.Add(_retry);panel.Children.Add(_installRuntime);
		_startupPanel=new Border{Child=panel,Padding=new(20),Focusable=true};
		// The panel can hold focus so focus has somewhere to go when its buttons collapse, but Tab
		// skips it.
		KeyboardNavigation.SetIsTabStop(_startupPanel,false);
		_startupPanel.SetResourceReference(Panel.BackgroundProperty,"PanelBrush");
		_web=CreateLoadingRenderer();
		// Added after the browser so the panel draws on top of it.
		Children.Add(_web);Children.Add(_startupPanel);
		IsVisibleChanged+=(_,_)=>_exportVisibilityRevision++;
	}
	/// <summary>
	/// Does nothing once disposed, while starting, or after success has collapsed the panel. The
	/// 15-second limit covers resource checks, the optional access read, browser creation and the
	/// page handshake.
	/// </summary>
	public async Task InitializeAsync(){
		if(_disposed||_starting||_startupPanel.Visibility==Visibility.Collapsed)return;
		_starting=true;
		// Focus moves to the panel before the focused button collapses, so keyboard focus is not
		// lost.
		if(_retry.IsKeyboardFocusWithin||_installRuntime.IsKeyboardFocusWithin)_startupPanel.Focus();
		_retry.Visibility=_installRuntime.Visibility=Visibility.Collapsed;
		_startupStatus.Text=Localization.T("正在加载频道工具…");
		var web=_web;
		// Continuations run asynchronously so TrySetResult from a message handler does not run the
		// rest of this method inline.
		var startup=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		_startup=startup;
		using var attempt=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
		try{
			await StartRendererAsync(web,startup,attempt.Token).WaitAsync(TimeSpan.FromSeconds(15),attempt.Token);
			// Reveals the browser only if this attempt's control is still current and the page
			// finished its handshake; otherwise the panel stays.
			if(!_disposed&&web==_web&&_rendererReady){
				var hadFocus=_startupPanel.IsKeyboardFocusWithin;
				web.IsEnabled=true;web.IsHitTestVisible=true;web.Focusable=true;
				if(hadFocus)web.Focus();
				_startupPanel.Visibility=Visibility.Collapsed;
			}
		}catch(Exception failure){
			if(_disposed)return;
			AppLog.Write("channel-tool-startup",failure.GetType().Name);
			_startup=null;var failed=web;
			// Message chosen by failure type: missing resources, missing runtime, a server without
			// the feature (NOT_FOUND), a formatted server or timeout error, else a generic retry
			// prompt.
			var message=failure is FileNotFoundException?Localization.T("频道工具资源不完整，请重新安装客户端。")
				:failure is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException?Localization.T("请安装 Microsoft Edge WebView2 Runtime 后重试。")
				:failure is RpcException{Code:"NOT_FOUND"}?Localization.T(_game is null?"服务器尚未启用战术板，此功能暂不可用。":"服务器尚未启用棋牌活动，请等待服务端更新。")
				:failure is RpcException or TimeoutException?UserError.Format(failure)
				:Localization.T("无法加载频道工具，请重试。");
			ShowRendererFailure(failed,message);
			// Only a missing runtime also offers the download page.
			if(failure is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
				_installRuntime.Visibility=Visibility.Visible;
		}finally{
			// Cancels anything tied to the attempt and fails its completion, so handlers comparing
			// against _startup ignore it from here on.
			attempt.Cancel();startup.TrySetCanceled();_startup=null;_starting=false;
		}
	}
	/// <summary>
	/// Ignored unless the failed control is still current. Focus goes to retry only if it was in
	/// the panel, in the browser, or nowhere.
	/// </summary>
	void ShowRendererFailure(WebView2CompositionControl web,string message){
		if(_disposed||web != _web)return;var focus=_startupPanel.IsKeyboardFocusWithin||web.IsKeyboardFocusWithin||Keyboard.FocusedElement is null;
		_startupPanel.Visibility=Visibility.Visible;_startupStatus.Text=message;_retry.Visibility=Visibility.Visible;
		// Cancelling the renderer token ends pending rpc calls, avatar fetches and exports; the
		// new placeholder is inserted at index 0 so it stays beneath the panel.
		_rendererLifetime.Cancel();_rendererLifetime.Dispose();_rendererLifetime=new();_web=CreateLoadingRenderer();
		// Reset here because the old handlers skip their own cleanup once their web no longer
		// equals _web.
		_inflight=0;_exporting=false;_initializingRenderer=false;_rendererReady=false;_lastTheme=null;
		_avatars.Clear();_avatarPending.Clear();_avatarSeats.Clear();
		Children.Remove(web);web.Dispose();Children.Insert(0,_web);
		if(IsVisible&&focus)_retry.Focus();
	}
	/// <summary>
	/// Completes when the page sends initialized, or fails through startup.
	/// </summary>
	async Task StartRendererAsync(WebView2CompositionControl web,TaskCompletionSource startup,CancellationToken cancellation){
		var folder=Path.Combine(AppContext.BaseDirectory,ResourceFolder);
		foreach(var file in _game is null?TacticsStartupFiles:ActivityStartupFiles)
			if(!File.Exists(Path.Combine(folder,file)))throw new FileNotFoundException("Missing channel tool resource",file);
		// A read is sent first so a server lacking the feature fails fast with its RpcException;
		// revision -1 for the board, the game name for activities.
		if(_checkAccessOnOpen){
			var read=new JsonObject{["channelId"]=_channel};if(_game is null)read["revision"]=-1;else read["game"]=_game;
			await _rpc("read",read,cancellation);cancellation.ThrowIfCancellationRequested();
		}
		// All instances share one browser profile folder under local application data.
		var data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Cydario","TacticsWebView");
		var environment=await CoreWebView2Environment.CreateAsync(userDataFolder:data);
		// Stops quietly if disposed or a newer attempt replaced this one during the await.
		if(_disposed||_startup!=startup)return;
		await web.EnsureCoreWebView2Async(environment);
		if(_disposed||_startup!=startup)return;
		var core=web.CoreWebView2;
		// Maps the origin's host name to the resource folder, with cross-origin access denied.
		core.SetVirtualHostNameToFolderMapping(new Uri(Origin).Host,folder,CoreWebView2HostResourceAccessKind.DenyCors);
		// Browser chrome, dev tools, accelerator keys, autofill and host objects are turned off;
		// the page reaches the host only through web messages.
		core.Settings.AreDefaultContextMenusEnabled=false;
		core.Settings.AreDevToolsEnabled=false;
		core.Settings.AreBrowserAcceleratorKeysEnabled=false;
		core.Settings.IsStatusBarEnabled=false;
		core.Settings.IsPasswordAutosaveEnabled=false;
		core.Settings.IsGeneralAutofillEnabled=false;
		core.Settings.AreHostObjectsAllowed=false;
		ulong? entryNavigationId=null;
		// Allows only navigations to the trusted entry page, and once the first is recorded, only
		// that same navigation id; later loads are cancelled.
		core.NavigationStarting+=(_,e)=>{if(!Trusted(e.Uri)||entryNavigationId is not null
			&&entryNavigationId.Value!=e.NavigationId){e.Cancel=true;return;}entryNavigationId=e.NavigationId;};
		// Frames, new windows, permission requests and downloads are all refused.
		core.FrameNavigationStarting+=(_,e)=>e.Cancel=true;core.NewWindowRequested+=(_,e)=>e.Handled=true;
		core.PermissionRequested+=(_,e)=>e.State=CoreWebView2PermissionState.Deny;
		core.DownloadStarting+=(_,e)=>e.Cancel=true;
		var navigation=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		// Only the current attempt's entry navigation counts; a failed load fails startup as well
		// as resolving navigation to false.
		core.NavigationCompleted+=(_,completed)=>{if(_startup!=startup||web!=_web
			||entryNavigationId is null||entryNavigationId.Value!=completed.NavigationId)return;
			navigation.TrySetResult(completed.IsSuccess);
			if(!completed.IsSuccess)startup.TrySetException(new InvalidOperationException());};
		// Only browser or renderer exits are handled: during startup they fail the attempt,
		// afterwards they tear the renderer down and show the crash message.
		core.ProcessFailed+=(_,failure)=>{if(failure.ProcessFailedKind is not (CoreWebView2ProcessFailedKind.BrowserProcessExited
			or CoreWebView2ProcessFailedKind.RenderProcessExited))return;_=Dispatcher.InvokeAsync(() => {
				if(_disposed || web != _web)return; if(_startup==startup&&startup.TrySetException(new InvalidOperationException()))return;
				ShowRendererFailure(web, Localization.T("频道工具意外关闭，请重试。")); });};
		// The navigation task lets ready wait for the entry load to finish.
		core.WebMessageReceived+=(_,e)=>{if(web==_web)MessageReceived(web,e,navigation.Task);};
		core.Navigate(Origin+"/index.html?lang="+Localization.Language);
		await startup.Task;
	}
	/// <summary>
	/// Exact match on scheme, host and port of Origin and a path of /index.html; a query string is
	/// allowed.
	/// </summary>
	bool Trusted(string source)=>Uri.TryCreate(source,UriKind.Absolute,out var url)
		&&url.GetLeftPart(UriPartial.Authority)==Origin
		&&url.AbsolutePath=="/index.html";
	/// <summary>
	/// Returns false instead of throwing when disposed, before the core exists, or when posting
	/// fails.
	/// </summary>
	bool Send(object message){var core=_disposed?null:_web.CoreWebView2;if(core is null)return false;
		try{core.PostWebMessageAsJson(JsonSerializer.Serialize(message));return true;}
		catch(InvalidOperationException){}catch(COMException){} return false;}
	/// <summary>
	/// Builds the page palette from the app's brush resources, with fallbacks when a brush is
	/// missing or not solid. It is posted only when the serialized theme differs from the last one
	/// posted successfully.
	/// </summary>
	void SendTheme(){
		string Color(string key,string fallback)=>Application.Current.TryFindResource(key) is SolidColorBrush brush
			?$"#{brush.Color.R:X2}{brush.Color.G:X2}{brush.Color.B:X2}":fallback;
		// Light when the panel's luminance, using Rec. 709 weights, exceeds 150 of 255.
		var panel=Color("PanelBrush","#1E1B25");var light=ColorConverter.ConvertFromString(panel) is Color value
			&&value.R*.2126+value.G*.7152+value.B*.0722>150d;
		var permanent=Color("AccentBrush","#755C99");
		// On dark themes each accent channel is pulled toward 255: 100 becomes 100*.6+102 = 162,
		// hex A2, while 255 stays 255.
		if(!light&&ColorConverter.ConvertFromString(permanent) is Color pressed)
			permanent=$"#{(int)(pressed.R*.6+102):X2}{(int)(pressed.G*.6+102):X2}{(int)(pressed.B*.6+102):X2}";
		var theme=new{type="theme",light,reducedMotion=!UiMotion.Enabled,palette=new{
			bg=panel,surface=Color("SurfaceBrush","#2D2835"),canvas=Color("RailBrush","#16141C"),
			text=Color("TextBrush","#ECE9F1"),muted=Color("MutedBrush","#B6B0C1"),
			line=Color("LineBrush","#494151"),accent=permanent
		}};var serialized=JsonSerializer.Serialize(theme);if(serialized==_lastTheme)return;if(Send(theme))_lastTheme=serialized;
	}
	/// <summary>
	/// Captures the startup, renderer token and visibility revision on entry so checks after each
	/// await can tell whether the renderer was replaced or the view hidden. Replies echo the
	/// message id.
	/// </summary>
	async void MessageReceived(WebView2CompositionControl web,CoreWebView2WebMessageReceivedEventArgs e,Task<bool> navigation){
		// Drops messages from other sources and any payload over 12,000,000 characters.
		if(_disposed || web != _web || !Trusted(e.Source) || e.WebMessageAsJson.Length > 12000000)return;
		var startup = _startup; var rendererToken=_rendererLifetime.Token; var exportVisibility=_exportVisibilityRevision;
		int id=0; string method=""; bool counted = false; bool exports = false; bool exporting = false;
		string exportError = "EXPORT_PREPARATION_FAILED";
		bool RendererCurrent() => !_disposed && web == _web && !rendererToken.IsCancellationRequested;
		bool ExportStillOwned() => RendererCurrent() && IsVisible && exportVisibility == _exportVisibilityRevision;
		try{
			// A missing or non-integer id throws here and is answered as an ordinary error.
			var message=JsonNode.Parse(e.WebMessageAsJson)!;id=message["id"]!.GetValue<int>();method=Json.Str(message["method"]);
			// Completes startup only after ready was accepted; extra or late initialized messages
			// are ignored.
			if(method=="initialized"){
				if(_initializingRenderer&&!_rendererReady&&startup is not null&&!startup.Task.IsCompleted){
					_rendererReady=true;startup.TrySetResult();
				}return;
			}
			// The page acknowledges a delivered activity write by operationId; a match clears
			// _pendingActivity so it is not resent.
			if(_game is not null&&_rendererReady&&method=="activityAcknowledged"){
				if(_pendingActivity is not null&&Json.Str(_pendingActivity["operationId"])==(message["input"] is {} acknowledged?Json.Str(acknowledged["operationId"]):null))
					_pendingActivity=null;
				return;
			}
			// Board exports are limited by _exporting instead of being counted.
			exports=_game is null&&method is "export"or"backup";if(!exports&&_inflight>=4){
				Send(new{id,code="TOO_MANY_REQUESTS",error=Localization.T("工具正忙，请稍后重试。")});return;}
			if(!exports){_inflight++;counted=true;}
			// Accepted once per attempt: waits for the entry navigation, then sends the theme and
			// init. Activities get their pending write, the board gets maps.json; a failed send
			// fails startup.
			if(method=="ready"){
				if(_initializingRenderer||_rendererReady||startup is null||startup.Task.IsCompleted)return;
				_initializingRenderer=true;
				if(!await navigation.WaitAsync(rendererToken) ||_disposed || web != _web || _startup != startup || startup.Task.IsCompleted)return;
				SendTheme();
				if(_game is not null){
					var activitySent=Send(new{type="init",channelId=_channel,account=_account,game=_game,pendingActivity=_pendingActivity});
					if(!activitySent)startup.TrySetException(new InvalidOperationException());return;
				}
				var mapText=await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory,"tactics-board","maps.json"),rendererToken);
				var maps=JsonNode.Parse(mapText)!;
				if(_disposed || web != _web || _startup != startup || startup.Task.IsCompleted)return;
				var sent=Send(new{type="init",channelId=_channel,account=_account,accountUserId=_accountUserId,maps});
				if(!sent)startup.TrySetException(new InvalidOperationException());return;
			}
			// Before initialization, and for ids of zero or less, requests get no reply.
			if(!_rendererReady||id<=0)return;
			SendTheme();
			if(exports){
				// An export whose view was hidden since the request answers false at once; only
				// one export runs at a time.
				if(!ExportStillOwned()){Send(new{id,result=false});return;}
				if(_exporting){Send(new{id,code="EXPORT_BUSY",error="Export already in progress"});return;}
				exporting = true; _exporting=true;
			}
			if(method=="export"&&_game is null){
				var imageReference=Json.Str(message["input"]?["png"])??"";
				// Only a PNG data URL up to 10,000,000 characters is accepted; its 22-character
				// prefix is stripped before decoding.
				if(!imageReference.StartsWith("data:image/png;base64,",StringComparison.Ordinal)||imageReference.Length>10_000_000)throw new IOException("Invalid image");
				var image=Convert.FromBase64String(imageReference.Substring(22));
				// Tracks the stage so a failure reports where it stopped.
				exportError="SAVE_DIALOG_FAILED";
				var dialog=new SaveFileDialog{Filter="PNG|*.png",FileName="Cydario-Tactics.png"};
				// Progress messages let the page update while the modal dialog is open and while
				// the file is written.
				Send(new{id,type="save-dialog-opened"});
				var saved=dialog.ShowDialog(Window.GetWindow(this))==true;
				// A renderer replaced while the dialog was open gets no reply.
				if(!RendererCurrent())return;
				if(saved&&ExportStillOwned()){
					exportError="SAVE_WRITE_FAILED";
					Send(new{id,type="save-writing"});
					saved=await SaveExportAsync(dialog.FileName,image,ExportStillOwned,rendererToken);
				}
				if(!RendererCurrent())return;
				Send(new{id,result=saved && ExportStillOwned()});
			}else if(method=="backup"&&_game is null){
				var backupText=Json.Str(message["input"]?["json"])??"";
				bool Saved(bool saved){if(RendererCurrent())Send(new{id,result=saved && ExportStillOwned()});return saved;}
				// Backup text is capped at 900,000 characters and must parse as JSON, or it fails
				// with the preparation error.
				if(backupText.Length>900_000)throw new IOException("Tactics backup is too large");
				JsonNode.Parse(backupText);
				exportError="SAVE_DIALOG_FAILED";
				var dialog=new SaveFileDialog{Filter="Cydario Tactics|*.json",FileName="Cydario-Tactics.json"};
				Send(new{id,type="save-dialog-opened"});
				var saved=dialog.ShowDialog(Window.GetWindow(this))==true;
				if(!RendererCurrent())return;
				if(saved&&ExportStillOwned()){
					exportError="SAVE_WRITE_FAILED";
					Send(new{id,type="save-writing"});
					saved=await SaveExportAsync(dialog.FileName,Encoding.UTF8.GetBytes(backupText),ExportStillOwned,rendererToken);
				}
				if(!RendererCurrent())return;
				Saved(saved);
			}else if(method is"read"or"write"or"signal"or"library" && (_game is null || method is not ("signal"or"library"))){
				var input=message["input"] as JsonObject??throw new IOException("Missing board input");
				// Input must name this view's channel, and these messages are capped at 1,000,000
				// characters.
				if(Json.Int(input["channelId"])!=_channel||e.WebMessageAsJson.Length>1_000_000)throw new IOException("Invalid board scope");
				JsonObject pending=null;
				if(_game is not null&&Json.Str(input["game"])!=_game)throw new IOException("Invalid activity scope");
				// A new write while another is unacknowledged is refused with TIMEOUT; a retry
				// with the same operationId resends the stored copy, so the server sees identical
				// input.
				if(_game is not null&&method=="write"){
					pending=_pendingActivity;
					if(pending!=null&&Json.Str(pending["operationId"])!=Json.Str(input["operationId"])){
						Send(new{id,code="TIMEOUT",error=Localization.T("未能确认本次操作。")});return;
					}
					pending??=(JsonObject)input.DeepClone();_pendingActivity=pending;input=(JsonObject)pending.DeepClone();
				}
				using var operationToken=CancellationTokenSource.CreateLinkedTokenSource(rendererToken);
				// Each call ends after nine seconds or when the renderer is torn down.
				operationToken.CancelAfter(TimeSpan.FromSeconds(9));
				var result=await _rpc(method,input,operationToken.Token).WaitAsync(operationToken.Token);
				if(!RendererCurrent())return;
				Send(new{id,result});RefreshAvatars(result);
			}else throw new IOException("Unknown board operation");
		}catch(OperationCanceledException) when (!RendererCurrent()){
		}catch(OperationCanceledException){
			// Cancellation while still current counts as a timeout: during ready it fails startup,
			// otherwise the page gets TIMEOUT.
			if(method=="ready")startup?.TrySetException(new TimeoutException());
			else Send(new{id,code="TIMEOUT",error=Localization.T("请求尚未确认，请重试。")});
		}catch(Exception ex){
			if(_disposed || web != _web)return;
			if(method=="ready"){startup?.TrySetException(ex);return;}
			// Failures are logged by type and reported with the stage code, unless the export was
			// abandoned, which answers false.
			if(exporting){
				if(!ExportStillOwned())
					Send(new{id,result=false});
				else{
					AppLog.Write("tactics-export",ex.GetType().Name);
					Send(new{id,code=exportError,error="Export failed"});
				}
				return;
			}
			// RpcException codes pass through and anything else reports TIMEOUT; NOT_FOUND becomes
			// the feature-unavailable message.
			var code=ex is RpcException rpc2&&rpc2.Code.Length>0?rpc2.Code:"TIMEOUT";
			var missingMessage=_game is null?"服务器尚未启用战术板，此功能暂不可用。"
				:"服务器尚未启用棋牌活动，请等待服务端更新。";
			var message=code=="NOT_FOUND"?Localization.T(missingMessage):UserError.Format(ex);
			Send(new{id,error=message,code,reason=(ex as RpcException)?.Message});
		}finally{if(web==_web){if(counted)_inflight--;if(exporting)_exporting=false;}}
	}
	/// <summary>
	/// Writes to a uniquely named temp file beside the destination, then moves it over the
	/// destination, so an abandoned export leaves no partial file. The finally removes the temp
	/// file if it still exists; cleanup errors are only logged.
	/// </summary>
	static async Task<bool> SaveExportAsync(string destination,byte[] bytes,Func<bool> current,CancellationToken cancellation){
		var parent=Path.GetDirectoryName(destination);
		var temporary=Path.Combine(parent,$".cydario-tactics-{Guid.NewGuid():N}.tmp");
		try{
			await File.WriteAllBytesAsync(temporary,bytes,cancellation);
			cancellation.ThrowIfCancellationRequested();
			// Checked after writing so a view hidden during the write does not replace the file.
			if(!current())return false;
			File.Move(temporary,destination,overwrite:true);
			return true;
		}finally{
			try{File.Delete(temporary);}
			catch(Exception cleanup) when(cleanup is IOException or UnauthorizedAccessException)
			{AppLog.Write("tactics-export-cleanup",cleanup.GetType().Name);}
		}
	}
	/// <summary>
	/// Only the first six positive seat ids count; fetches start for seats with no fresh cache
	/// entry and no fetch already running.
	/// </summary>
	void RefreshAvatars(JsonNode result){
		if(_disposed||_game is null||_avatar is null)return;
		_avatarSeats=[..Json.Arr(result?["seats"]).Where(s=>s is not null)
			.Select(s=>Json.Int(s["id"])).Where(id=>id>0).Take(6)];
		foreach(var id in _avatars.Keys.ToArray())if(!_avatarSeats.Contains(id))_avatars.Remove(id);
		foreach(var id in _avatarSeats)
			if(!_avatarPending.Contains(id)&&(!_avatars.TryGetValue(id,out var cached)
				||cached.Expires<=DateTimeOffset.UtcNow))RefreshAvatarAsync(id);
	}
	/// <summary>
	/// Started without awaiting; a result is dropped if the renderer changed or the user left the
	/// seats, and sent to the page only when the data changed.
	/// </summary>
	async Task RefreshAvatarAsync(int userId){
		var web=_web;_avatarPending.Add(userId);
		try{
			var avatar=await _avatar(userId,_rendererLifetime.Token);
			if(_disposed||web!=_web||!_avatarSeats.Contains(userId))return;
			var changed=!_avatars.TryGetValue(userId,out var cached)||cached.Data!=avatar;
			_avatars[userId]=(avatar,DateTimeOffset.UtcNow.AddSeconds(30));
			if(changed)Send(new{type="avatar",userId,data=avatar});
		}catch(OperationCanceledException){}catch{
			// On failure the old data is kept and another attempt allowed after 10 seconds.
			if(!_disposed&&web==_web&&_avatarSeats.Contains(userId))
				_avatars[userId]=(_avatars.GetValueOrDefault(userId).Data,DateTimeOffset.UtcNow.AddSeconds(10));
		}finally{if(web==_web)_avatarPending.Remove(userId);}
	}
	/// <summary>
	/// Ignored until the page is initialized; the theme goes first in case it changed.
	/// </summary>
	public void Refresh(){if(!_rendererReady)return;SendTheme();Send(new{type="refresh"});}
	/// <summary>
	/// Asks the page to close its topmost layer. True means the key was consumed: the page closed
	/// something, or the renderer was torn down meanwhile.
	/// </summary>
	internal async Task<bool> DismissInnerLayerAsync(){
		if(_disposed||_startupPanel.Visibility==Visibility.Visible)return false;
		var rendererToken=_rendererLifetime.Token;
		try{
			var core=_web.CoreWebView2;
			if(core is null||!Trusted(core.Source))return false;
			var result=await core.ExecuteScriptAsync("window.cydarioDismissToolLayer?.() === true")
				.WaitAsync(TimeSpan.FromMilliseconds(750),rendererToken);
			// A rendering recovery cancels the old token and replaces the guest;
			// the escape is consumed by that recovery instead of the host page.
			return rendererToken.IsCancellationRequested||result=="true";
		}catch(OperationCanceledException) when(rendererToken.IsCancellationRequested){return true;}
		catch(TimeoutException){return rendererToken.IsCancellationRequested;}
		catch(Exception failure){
			if(rendererToken.IsCancellationRequested)return true;
			AppLog.Write("activity-escape",failure.GetType().Name);return false;
		}
	}
	/// <summary>
	/// Cancels both tokens, ending pending calls and startup, before disposing the control; repeat
	/// calls do nothing.
	/// </summary>
	public void Dispose(){
		if(_disposed)return;_disposed=true;
		_rendererLifetime.Cancel();_lifetime.Cancel();_startup?.TrySetCanceled();_web.Dispose();Children.Clear();
		_rendererLifetime.Dispose();_lifetime.Dispose();
	}
}
