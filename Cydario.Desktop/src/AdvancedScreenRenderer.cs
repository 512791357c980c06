/*
 * Hosts one local page for advanced screen sharing in an embedded browser control and talks to it
 * through JSON web messages. InitializeAsync must finish first. It creates or reuses a shared
 * browser environment, locks down the control, loads the page, waits for a "ready" message and
 * then sends the role. After that, commands and captured frames go through WaitForResultAsync,
 * which pairs each post with a numbered "result" reply, and any other page message is raised as
 * Notification.
 */
namespace Cydario.Desktop;

using Cydario.Core;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Controls;

internal sealed class AdvancedScreenRenderer : IAsyncDisposable {
    /// <summary>
    /// Static, so every renderer shares one environment and one user data folder. It is cleared
    /// when creation fails or stalls, so a later call starts a new one.
    /// </summary>
    private static Task<CoreWebView2Environment>? _environment;
    private readonly global::Microsoft.Web.WebView2.Wpf.WebView2CompositionControl _web = new();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds the waits for replies, keyed by the id posted with each command or frame. Each entry
    /// is removed when its wait ends, whatever the outcome.
    /// </summary>
    private readonly Dictionary<int, TaskCompletionSource<JsonObject>> _requests = [];
    private readonly bool publisher;
    private const string Entry = "https://cydario-advanced-screen.invalid/index.html";
    private static readonly TimeSpan InitializationTimeout = TimeSpan.FromSeconds(15);
    private bool _disposed;
    private int _sequence;
    private CoreWebView2SharedBuffer? _videoBuffer, _audioBuffer;

    public AdvancedScreenRenderer(bool publisher) => this.publisher=publisher;
    internal global::Microsoft.Web.WebView2.Wpf.WebView2CompositionControl View => _web;
    internal event Action<JsonObject>? Notification;
    internal async Task InitializeAsync(CancellationToken cancellation) {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var setup = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime.Token);
        setup.CancelAfter(InitializationTimeout);
        var token = setup.Token;
        token.ThrowIfCancellationRequested();
        var folder = Path.Combine(Settings.DataDirectory, "AdvancedScreenWebView");
        var environment = _environment ??= CoreWebView2Environment.CreateAsync(null, folder);
        try {
            await WaitForInitializationAsync(environment, token);
            token.ThrowIfCancellationRequested();
            await WaitForInitializationAsync(_web.EnsureCoreWebView2Async(await environment), token);
            token.ThrowIfCancellationRequested();
            ConfigureWebView();
            await _ready.Task.WaitAsync(token);
            token.ThrowIfCancellationRequested();
            Send(new { command="setup",role=publisher?"publisher":"viewer" });
        } catch(OperationCanceledException) when(!cancellation.IsCancellationRequested &&!_disposed&&token.IsCancellationRequested ) {
            // An environment still being created is dropped from the cache, so the next attempt
            // does not await the stalled task.
            if(ReferenceEquals(_environment,environment)&&!environment.IsCompletedSuccessfully)_environment=null;
            throw MediaError();
        } catch when(environment.IsFaulted||environment.IsCanceled) {
            if(ReferenceEquals(_environment,environment))_environment=null;
            throw;
        }
    }
    private static async Task WaitForInitializationAsync(Task initialization,CancellationToken cancellation) {
        try {
            await initialization.WaitAsync(cancellation);
        } catch(OperationCanceledException) when(cancellation.IsCancellationRequested) {
            // The abandoned task may still fault later. Reading its Exception marks it observed,
            // so it is not reported as an unobserved task exception.
            _=initialization.ContinueWith(completed=>completed.Exception,CancellationToken.None,TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
            throw;
        }
    }
    private void ConfigureWebView() {
        var core = _web.CoreWebView2;
        core.SetVirtualHostNameToFolderMapping(new Uri(Entry).Host, Path.Combine(AppContext.BaseDirectory,"AdvancedScreen"), CoreWebView2HostResourceAccessKind.Deny);
        core.Settings.AreDefaultContextMenusEnabled=false;core.Settings.AreDevToolsEnabled=false;core.Settings.AreBrowserAcceleratorKeysEnabled=false;core.Settings.AreHostObjectsAllowed=false;core.Settings.IsStatusBarEnabled=false;core.Settings.IsPasswordAutosaveEnabled=false;core.Settings.IsGeneralAutofillEnabled=false;
        ulong? navigation=null;
        // Only Entry may load, and only under the first accepted navigation id. Any later
        // navigation has a different id and is cancelled, so the page cannot be replaced once it
        // has started.
        core.NavigationStarting+=(_,e)=>{e.Cancel=e.Uri!=Entry||(navigation.HasValue&&navigation!=e.NavigationId);if(!e.Cancel)navigation=e.NavigationId;};
        core.NavigationCompleted+=(_,e)=>{if(e.NavigationId==navigation&&!e.IsSuccess)Fail();};
        core.FrameNavigationStarting+=(_,e)=>e.Cancel=true;
        core.NewWindowRequested+=(_,e)=>e.Handled=true;
        core.PermissionRequested+=(_,e)=>{e.SavesInProfile=false;e.State=CoreWebView2PermissionState.Deny;};
        core.ScreenCaptureStarting+=(_,e)=>e.Cancel=true;
        core.DownloadStarting+=(_,e)=>e.Cancel=true;
        core.ProcessFailed+=(_,e)=>{if(e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited or CoreWebView2ProcessFailedKind.RenderProcessExited)Fail();};
        core.WebMessageReceived+=(_,e)=>{
            if(e.Source!=Entry||core.Source!=Entry)return;JsonObject? message;
            try{message=JsonNode.Parse(e.WebMessageAsJson) as JsonObject;}catch(JsonException){return;}
            // After disposal only "result" messages still pass, so the close request sent by
            // DisposeAsync can complete.
            if(message==null||_disposed&&Json.Str(message["type"])!="result")return;
            switch(Json.Str(message["type"])){
                case "ready":_ready.TrySetResult();return;
                case "unavailable":Fail();return;
                case "result":
                    // Replies with unknown ids are dropped; this covers replies that arrive after
                    // a timeout has removed their entry. A successful reply yields its "stats"
                    // object.
                    if(_requests.TryGetValue(Json.Int(message["id"]),out var pending)){
                        if(Json.Bool(message["ok"])) pending.TrySetResult(message["stats"] as JsonObject); else pending.TrySetException(MediaError());
                    }
                    return;
                default:
                    if(Notification is Action<JsonObject> notify)notify(message);
                    return;
            }
        };
        core.Navigate(Entry);
    }
    private static InvalidOperationException MediaError()=>new(Localization.T("高级屏幕共享连接失败，请重试。"));
    private void Fail() {
        if(_disposed)return;
        // Before the page is ready, this faults the wait in InitializeAsync. Once ready,
        // TrySetException fails and listeners get a synthetic "ended" notification instead.
        if(!_ready.TrySetException(MediaError()))Notification?.Invoke(new JsonObject{["type"]="ended"});
    }
    private void Send(object message) {
        var core=_web.CoreWebView2;
        if(core==null||core.Source!=Entry)throw MediaError();
        core.PostWebMessageAsJson(JsonSerializer.Serialize(message,Json.Options));
    }
    internal Task<JsonObject> RequestAsync(string command,JsonObject data,CancellationToken cancellation,int seconds=18){
        // "close" is still allowed after the disposed flag is set, because DisposeAsync sends it
        // at that point.
        if(_disposed&&command!="close")throw new ObjectDisposedException(nameof(AdvancedScreenRenderer));
        return WaitForResultAsync(id=>{data["command"]=command;data["id"]=id;Send(data);},cancellation,seconds);
    }
    internal async Task WriteCaptureFrameAsync(byte[] bytes,bool audio,long timestamp,CancellationToken cancellation){
        cancellation.ThrowIfCancellationRequested();
        if(_disposed||_web.CoreWebView2 is not{}core||core.Source!=Entry)throw MediaError();
        // Each kind of frame gets one shared buffer, sized by its first frame and reused
        // afterwards. For example, if the first video frame is 8,294,400 bytes, the buffer is
        // fixed at that size and any later video frame of another length throws on the next line.
        var buffer=audio?_audioBuffer??=core.Environment.CreateSharedBuffer((ulong)bytes.Length):_videoBuffer??=core.Environment.CreateSharedBuffer((ulong)bytes.Length);
        if(buffer.Size!=(ulong)bytes.Length)throw MediaError();
        System.Runtime.InteropServices.Marshal.Copy(bytes,0,buffer.Buffer,bytes.Length);
        // The page must return a result carrying the same id within 5 seconds. Every frame of a
        // kind is copied into the same buffer, and awaiting each write keeps only one frame of
        // that kind in flight.
        await WaitForResultAsync(id=>core.PostSharedBufferToScript(buffer,CoreWebView2SharedBufferAccess.ReadOnly,JsonSerializer.Serialize(new{id,audio,timestamp},Json.Options)),cancellation,5);
    }
    private async Task<JsonObject> WaitForResultAsync(Action<int> send,CancellationToken cancellation,int seconds){
        var id=++_sequence;
        var pending=new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _requests.Add(id,pending);
        try{
            send(id);
            // Throws TimeoutException after the given number of seconds, or
            // OperationCanceledException on cancellation.
            return (await pending.Task.WaitAsync(TimeSpan.FromSeconds(seconds),cancellation))!;
        }finally{
            _requests.Remove(id);
        }
    }
    internal void SetDeafened(bool value){
        // Best effort only: it is skipped before the page has loaded or after disposal, and a
        // failed send is ignored.
        if(!_disposed&&_web.CoreWebView2 is{Source:Entry})try{Send(new{command="deafen",value});}catch(InvalidOperationException){}
    }
    internal void Detach()=>(_web.Parent as Panel)?.Children.Remove(_web);
    public async ValueTask DisposeAsync(){
        if(_disposed)return;
        _disposed=true;_lifetime.Cancel();
        Notification=null;
        // Waits still pending are cancelled before the close request registers its own entry.
        foreach(var pending in _requests.Values)pending.TrySetCanceled();
        try{
            // Gives the page two seconds to acknowledge the close. Any failure is ignored so that
            // the teardown in finally always runs.
            if(_web.CoreWebView2 is{Source:Entry})await RequestAsync("close",[],CancellationToken.None,2);
        }catch(Exception){}
        finally{
            _videoBuffer?.Dispose();_audioBuffer?.Dispose();
            Detach();_web.Dispose();_lifetime.Dispose();
        }
    }
}
