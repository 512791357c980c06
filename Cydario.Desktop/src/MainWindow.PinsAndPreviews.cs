/*
 * Loads a channel's pinned messages, opens and unpins them, keeps attachment previews tied to the
 * modal and session that opened them, and renders choices for cloud settings and draft conflicts.
 * Pin loads take a generation ticket, so only the newest request updates pins, status and the
 * refresh button. The preview scopes share one IsCurrent test built from cancellation, the owner's
 * current modal or close action, session, view access and reveal state; work that finishes after
 * that test fails is discarded. Conflict choices are rebuilt as a whole, and each button carries
 * the render version it was created under.
 */
using Cydario.Core;
using HtmlAgilityPack;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using XamlAnimatedGif;
using Path = System.IO.Path;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class PinnedDrawerScope
    {
        internal async Task LoadPinsAsync()
        {
                if(!IsCurrent()){return;}
                // A newer load bumps loadGeneration. If load 1 is still waiting when refresh takes
                // ticket 2, load 1 returns without touching pins or status, and its finally skips
                // the reset so that load 2 owns busy.
                int ticket=++loadGeneration;
                // The read begins before the query, so Reconcile gets the revision from before the
                // response. The outer finally disposes it on every path, including the early
                // returns.
                var read = window._messageChanges.BeginRead();
                // A supplied query delegate replaces the default messages.getPinned call.
                try{busy=true;refresh.IsEnabled=false;status.Text=Localization.T("正在查找…");try{var raw=query is null?await connection.QueryAsync("messages.getPinned",new{channelId=channel}):await query();
                    if(!IsCurrent()||ticket!=loadGeneration){return;}
                    // A response that is not an array is thrown and caught below, so it becomes
                    // status text and the previous pins stay.
                    if(raw is not JsonArray items){throw new InvalidOperationException(Localization.T("未能读取置顶消息列表，请点击刷新重新加载。"));}
                    // Each object is deep-cloned before it is edited, so the response nodes are
                    // left as they were. An entry with no "pinned" value is marked pinned. The
                    // Select is lazy and runs when Reconcile enumerates it.
                    var arrivals=items.OfType<JsonObject>().Select(item => { var message=item.DeepClone();if(message["pinned"]is null){message["pinned"]=true;} return message; });
                    // Keys are the ids, with 0 when an id is missing. A duplicate key makes
                    // ToDictionary throw, which the catch shows as an error while the old pins
                    // stay.
                    pins=window._messageChanges.Reconcile(channel,read.Revision,arrivals).Where(IsPinnedInChannel).ToDictionary(pin=>Json.Int(pin["id"],0));denied=false;status.Text="";}
                catch(Exception exception){if(!IsCurrent()||ticket!=loadGeneration){return;}if(exception is RpcException{Code:"FORBIDDEN"or"UNAUTHORIZED"or"NOT_FOUND"}){denied=true;pins.Clear();}status.Text=UserError.Format(exception);}
                finally{if(IsCurrent()&&ticket==loadGeneration){busy=false;refresh.IsEnabled=true;Render();}}
                }finally{read?.Dispose();}
        }
        internal async void Refresh_Click(object sender,RoutedEventArgs _)=>await LoadPinsAsync();
        internal async Task OpenPinAsync(int messageId,int targetChannel=0)
        {
                // Only ids from the last successful load can be opened, and none after an access
                // error.
                if(denied||!IsCurrent()||!pins.ContainsKey(messageId))
                {
                    return;
                }
                // The navigate delegate takes precedence. targetChannel is passed on unchanged, 0
                // included.
                if(navigate is not null)
                {
                    await navigate(targetChannel,messageId);
                    return;
                }
                await window.JumpToMessageAsync(targetChannel,messageId);
        }
        internal async Task UnpinAsync(int messageId)
        {
                // Add returns false for an id that is already pending, so a double click sends one
                // request.
                if(!CanUnpin()||!pins.ContainsKey(messageId)||!pendingUnpins.Add(messageId)){return;}
                // The list is reloaded from the server instead of deleting the entry locally.
                try{await window.MutateMessageActionAsync("messages.togglePin",new JsonObject{["messageId"]=messageId,["pinned"]=false});if(!IsCurrent()){return;}await LoadPinsAsync();
                }
                catch{if(IsCurrent())
                {
                    window.Notice(Localization.T("未能更新置顶状态，请检查连接后重试。"),NoticeKind.Error);
                }
                }
                finally
                {
                    pendingUnpins.Remove(messageId);
                    // If the reload dropped the pin, LoadPinsAsync already called Render; it is
                    // called again here only when the id is still listed, for example after a
                    // failed request.
                    if(IsCurrent()&&pins.ContainsKey(messageId))
                    {
                        Render();
                    }
                }
        }
    }
    private sealed class AttachmentPreviewScope
    {
        public MainWindow owner;
        public AttachmentItem attachment;
        public CancellationToken token;
        public Border host;
        public SurfaceContext context;
        public int sourceChannel;
        public DispatcherTimer watcher;
        public CancellationTokenSource cancellation;
        public bool loading;
        public Button retry;
        public TextBlock status;
        public StackPanel panel;
        public bool audio;
        public Func<Task>previewCallback;
        internal Task PreviewAsync(){return owner.PreviewAttachmentAsync(attachment);}
        /// <summary>
        /// A null RevealCurrent counts as current, because null != false.
        /// </summary>
        internal bool IsCurrent()=>!token.IsCancellationRequested&&host==owner._modalHost&&context.SameSession(owner)&&owner.CanViewAttachmentSource(attachment,sourceChannel)&&attachment.RevealCurrent?.Invoke()!=false;
        /// <summary>
        /// Closes only while this host is still the modal, so a modal opened later is not closed.
        /// </summary>
        internal void Watcher_Tick(object sender,EventArgs args){if(!IsCurrent()&&host==owner._modalHost){owner.CloseModal();}}
        /// <summary>
        /// Call once: a second call would Cancel a disposed source and throw
        /// ObjectDisposedException.
        /// </summary>
        internal void Release()
        {
                owner._attachmentPreviewChannel=0;
                owner._attachmentPreview=null;watcher.Stop();cancellation.Cancel();cancellation.Dispose();
        }
        internal async Task LoadPlayerAsync()
        {
                // loading stops a retry click from starting a second load while one is running.
                if(!IsCurrent()||loading){return;}
                loading=true;
                retry.Visibility=Visibility.Collapsed;status.Text=Localization.T("正在准备播放…");
                try
                {
                    var path=await owner.CacheAttachmentAsync(attachment,token,false);
                    if(!IsCurrent())
                    {
                        // A path cached after the preview went stale is released instead of shown.
                        ReleasePrivatePreview(path);
                        return;
                    }
                    // The player gets RefreshCacheAsync, which repeats the cache call with true as
                    // its third argument.
                    status.Visibility=Visibility.Collapsed;owner.AddPreviewPlayer(panel,path,audio,RefreshCacheAsync);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested || !IsCurrent()){}
                catch(Exception exception)
                {
                    if(!IsCurrent())
                    {
                        return;
                    }
                    status.Text=UserError.Format(exception);retry.Visibility=Visibility.Visible;
                }
                finally{loading=false;}
        }
        internal Task<string> RefreshCacheAsync()=>owner.CacheAttachmentAsync(attachment,token,true);
    }
    private sealed class PreviewOpenScope
    {
        public Action close;
        public AttachmentPreviewScope preview;
        internal async void Open_Click(object sender,RoutedEventArgs args)
        {
                // A click from a media view that has since been replaced does nothing.
                if(preview.owner._closeMedia!=close){return;}
                // ??= stores the default callback, so later clicks reuse the same delegate.
                preview.attachment.Reveal();close();await preview.owner.Safe(Localization.T("预览附件"),preview.previewCallback??=preview.PreviewAsync);
        }
    }
    private sealed class PreviewAccessScope
    {
        public MainWindow owner;
        public CancellationToken cancellation;
        public AttachmentItem attachment;
        public SurfaceContext previewContext;
        /// <summary>
        /// Same tests as the preview scopes, but there is no modal check, so it stays current
        /// across modal changes.
        /// </summary>
        internal bool IsCurrent()=>previewContext.SameSession(owner)&&!cancellation.IsCancellationRequested&&owner.CanViewAttachmentSource(attachment,attachment.SourceChannelId)&&attachment.RevealCurrent?.Invoke()!=false;
    }
}
