// Left out of the build (see the README): copies of MainWindow members from MainWindow.GamesCloseJump.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
private async Task OpenGameAsync(string game){
// Only one game may be opening at a time; the finally block always clears this flag, even when the
// join throws.
if(_openingGame||_voice==null||_server==null) return;
// The connection and voice session are captured before the first await, so every later check can
// tell whether the user switched server or left the channel while a request was pending.
var connection=_server;var voice=_voice;int channel=voice.ChannelId;_openingGame=true;TacticsBoardView created=null;
try{
await connection.QueryAsync("activities.read",new{channelId=channel,game});
// Re-checked after the await: if the user left the channel or server meanwhile, nothing is mounted
// for a session that no longer exists.
if(_voice!=voice||_server!=connection) return;
if(!_gameViews.TryGetValue(game,out var view)){
// The callbacks below capture the original voice and connection, so a board that outlives its
// channel is refused instead of reading or writing through a newer session.
view=new TacticsBoardView(channel,_settings.Server+":"+_ownId,async(method,input,token)=>{
if(_voice!=voice||_server!=connection) throw new RpcException(Localization.T("请先加入此语音频道。"),"FORBIDDEN");
return method=="read"?await connection.QueryAsync("activities.read",input,token):await connection.MutateAsync("activities.write",input,token);
},game,async(userId,token)=>{
// Avatar loads for a stale session end as cancellation, not as an error the board would show.
if(_voice!=voice||_server!=connection) throw new OperationCanceledException();
return await ActivityAvatarAsync(userId,token);
});created=view;_gameViews.Add(game,view);GamesContent.Children.Add(view);
}
// Keep every subscribed session mounted so hidden games continue receiving state.  Only the selected,
// authorized view is exposed by this one host panel.
foreach(var item in _gameViews.Values){var element=(UIElement)item;element.Visibility=ReferenceEquals(element,view)?Visibility.Visible:Visibility.Hidden;}
_gameView=view;_gameChannel=channel;_gameVisible=true;_tacticsVisible=false;
GamesTitle.Text=Localization.T(game switch{"xiangqi"=>"象棋", "holdem"=>"德州扑克", _=>"斗地主"});
ExitVideoFullscreen();UpdateTacticsVisibility();
if(created!=null){
await view.InitializeAsync();
// If this panel was closed while the view was initializing, do not create the change subscription
// and leave a server task mutating a disposed board.
if(!_gameViews.ContainsValue(view)) return;
// The view can be removed while the subscribe call is pending, so membership is checked again once
// it returns. A subscription made for a removed view is dropped right away instead of being
// tracked.
int subscription=await connection.SubscribeAsync("activities.onChange",_=>Ui(()=>{if(_gameViews.ContainsValue(view))view.Refresh();}),new{channelId=channel,game});
if(_gameViews.ContainsValue(view)) _gameSubscriptions.Add((connection,subscription));else await connection.UnsubscribeAsync(subscription);
}
// An already mounted view is refreshed here too, because it may have been hidden while state
// changed.
view.Refresh();
}catch(Exception ex){
// A failed join must not leave an empty or subscribed board mounted under another channel.
if(created!=null){GamesContent.Children.Remove(created);_gameViews.Remove(game);created.Dispose();}
// The title and visibility were switched to the new view before initialization, so they are reset
// when that view is discarded.
if(ReferenceEquals(_gameView,created)){_gameView=null;_gameVisible=false;UpdateTacticsVisibility();}
// NOT_FOUND means the server has no activities endpoint, so it becomes a readable message. Any
// other failure is rethrown unchanged.
if(ex is RpcException rpc&&rpc.Code=="NOT_FOUND") throw new InvalidOperationException(Localization.T("服务器尚未启用棋牌活动，请等待服务端更新。"));throw;
}finally{_openingGame=false;}}
/// <summary>
/// Subscriptions are stopped before the views are disposed. The activity launcher modal is closed
/// only if one is open.
/// </summary>
private void DisposeGames(){foreach(var (connection,id) in _gameSubscriptions)StopTacticsSubscriptionAsync(connection,id);_gameSubscriptions.Clear();foreach(var view in _gameViews.Values)view.Dispose();_gameViews.Clear();GamesContent.Children.Clear();_gameView=null;_gameChannel=0;_gameVisible=false;if(_activityLauncherChannel!=0)CloseModal();}
/// <summary>
/// The Tag is preferred over DataContext, so a button can name a message other than the one its row
/// is bound to.
/// </summary>
private static MessageItem MessageFrom(object sender){return ((sender as FrameworkElement)?.Tag as MessageItem)??(sender as FrameworkElement)?.DataContext as MessageItem;}
private void Reply_Click(object sender,RoutedEventArgs e){if(MessageFrom(sender) is{} message)SetReply(message);}
/// <summary>
/// In forum channels a reply opens the thread instead of setting a reply target in the composer.
/// </summary>
private async void SetReply(MessageItem message){if(_vm.Channels.Any(c=>c.Id==Json.Int(message.Data["channelId"],0)&&c.IsForum))await Safe(()=>ShowThreadAsync(message),false);else{_replyId=message.Id;ComposerContext.Text=Localization.T("回复 ")+message.Author+"："+message.Text;ComposerContext.Visibility=Visibility.Visible;ComposerContextBar.Visibility=Visibility.Visible;RememberComposerDraft();Composer.Focus();}}
private void CancelReply_Click(object sender,RoutedEventArgs e){CancelComposerContext();}
private async void ReplyTarget_Click(object sender,RoutedEventArgs e){if(MessageFrom(sender) is{} message&&message.Data["replyToMessageId"] is{} target)await Safe(()=>JumpToMessageAsync(Json.Int(message.Data["channelId"],0),Json.Int(target,0)),false);}
private void MessageMore_Click(object sender,RoutedEventArgs e){if(sender is FrameworkElement element&&MessageFrom(sender) is{} message)ShowMessageMenu(element,message);}
private void ReactPicker_Click(object sender,RoutedEventArgs e){if(MessageFrom(sender) is{} message)ShowEmojiPicker(message.Id);}
private void Emoji_Click(object sender,RoutedEventArgs e){ShowEmojiPicker();}
/// <summary>
/// The caret goes after the inserted text. With the selection starting at 5, inserting "@" puts the
/// caret at 6.
/// </summary>
private void InsertComposer(string text){int index=Composer.SelectionStart;Composer.SelectedText=text;Composer.CaretIndex=index+text.Length;Composer.Focus();}
/// <summary>
/// A quote has only a leading marker. Other styles wrap the selection, so "hi" in bold becomes
/// "**hi**". With nothing selected, placeholder text is wrapped instead.
/// </summary>
private void Format_Click(object sender,RoutedEventArgs e){var tag=((sender as FrameworkElement)?.Tag?.ToString()??"bold");var marker=tag switch{"italic"=>"*", "code"=>"`", "strike"=>"~~", "quote"=>"> ", _=>"**"};var selection=Composer.SelectedText;InsertComposer(marker+(selection.Length>0?selection:Localization.T("文字"))+(tag=="quote"?"":marker));}
private void Mention_Click(object sender,RoutedEventArgs e){InsertComposer("@");RefreshMentionSuggestions();}
private void ComposePreview_Click(object sender,RoutedEventArgs e){var panel=OpenDrawer(Localization.T("消息预览"),"details");panel.Children.Add(new RichMessage{Html=ComposeHtml(Composer.Text,_composerMentions)});UiKit.Label(panel,Localization.T("支持粗体、斜体、代码、链接、提及和表情。关闭预览可以继续编辑。"));}
private async void Thread_Click(object sender,RoutedEventArgs e){if(MessageFrom(sender) is{} message)await Safe(()=>ShowThreadAsync(message),false);}
/// <summary>
/// The drawer generation and channel are captured first, so a late response is dropped if another
/// drawer has opened since.
/// </summary>
private async void Pinned_Click(object sender,RoutedEventArgs e){if(_server==null||_channelId==0)return;var panel=OpenDrawer(Localization.T("置顶消息"), "details");var generation=_drawerGeneration;var channel=_channelId;await Safe(async()=>{var values=await _server.QueryAsync("messages.getPinned",new{channelId=channel});if(generation!=_drawerGeneration)return;foreach(var value in Json.Arr(values).Where(n=>n!=null))AddMessageResult(panel,value,channel);if(panel.Children.Count==0)panel.Children.Add(UiKit.Text(Localization.T("这里还没有置顶消息。"),14,"#949BA4",false));},false);}
// Keep the entire drag/drop surface behind the modal: hidden pages can otherwise receive a
// drop and mutate the attachment tray before the overlay is dismissed.
private void Files_DragOver(object sender,DragEventArgs e){e.Effects=!_navigationOpen&&!SettingsOverlay.IsVisible&&e.Data.GetDataPresent(DataFormats.FileDrop)&&_channelId!=0?DragDropEffects.Copy:DragDropEffects.None;e.Handled=true;}
/// <summary>
/// The same guards as DragOver are checked again, since a drop can arrive whatever effect was
/// reported.
/// </summary>
private void Files_Drop(object sender,DragEventArgs e){if(!_navigationOpen&&!SettingsOverlay.IsVisible&&e.Data.GetData(DataFormats.FileDrop) is string[] paths)AddAttachments(paths);e.Handled=true;}
// WPF TextBox exposes clipboard contents through DataObject.Pasting, not TextBox.PastingEvent.
// Exercise that exact event from the composer, and consume it for image data so a screenshot/copied
// image becomes an attachment instead of text loss or deferred invalid-object text inspection.
private void Composer_Pasting(object sender,DataObjectPastingEventArgs e){if(TryPasteAttachments(e.DataObject))e.CancelCommand();}
private void AddAttachments(IEnumerable<string> paths){
// Attachments are channel-scoped.  The local channel list is the authority for this guard.
if(_channelId==0||_vm.Channels.FirstOrDefault(c=>c.Id==_channelId)?.IsVoice==true)return;
// Only files that exist are taken, and duplicate paths in one drop are collapsed.
foreach(var path in paths.Where(File.Exists).Distinct()){
// The limit of 10 counts attachments already pending. After the notice, the rest of the drop is
// skipped.
if(_attachmentPaths.Count>=10){Notice(Localization.T("每条消息最多添加 10 个附件。"));break;}
if(!_attachmentPaths.Contains(path))_attachmentPaths.Add(path);}
RenderPendingAttachments();}
private void RenderPendingAttachments(){PendingFiles.Children.Clear();foreach(var path in _attachmentPaths){
    var card=new StackPanel{Width=170};
    var thumbnail=ReadAttachmentThumbnail(path);
    if(thumbnail!=null){var preview=new Button{Content=new Image{Source=thumbnail,Height=90,Stretch=Stretch.Uniform},Padding=new Thickness(0)};preview.ToolTip=Localization.T("附件预览");preview.Click+=(_,_)=>ShowLocalAttachmentPreview(path);card.Children.Add(preview);}
    else if(IsVideoPath(path)){var preview=new Button{Content=new VoiceIcon{Kind="play",Width=28,Height=28},Height=90,ToolTip=Localization.T("播放视频")};preview.Click+=(_,_)=>ShowLocalAttachmentPreview(path);card.Children.Add(preview);}
    var row=new DockPanel();var label=UiKit.Text(Path.GetFileName(path),12,"#F2F3F5",false);label.TextTrimming=TextTrimming.CharacterEllipsis;label.ToolTip=Path.GetFileName(path);
    // Removing an attachment also drops its upload state, which is keyed by the current channel
    // and the path.
    var remove=new Button{Content="×",Padding=new Thickness(5,0,5,0),Margin=new Thickness(8,0,0,0)};remove.ToolTip=Localization.T("移除附件");remove.Click+=(_,_)=>{_attachmentPaths.Remove(path);_attachmentUploads.Remove((_channelId,path));RenderPendingAttachments();};DockPanel.SetDock(remove,Dock.Right);row.Children.Add(remove);row.Children.Add(label);card.Children.Add(row);
    RenderAttachmentUpload(card,path);
    PendingFiles.Children.Add(UiKit.Card(card,new Thickness(0,4,6,4)));
}PendingFiles.Visibility=_attachmentPaths.Count==0?Visibility.Collapsed:Visibility.Visible;AttachmentsText.Visibility=Visibility.Collapsed;RememberComposerDraft();}
private string ComposeHtml(string source,IEnumerable<ComposerMention>mentions=null){
var document=new HtmlAgilityPack.HtmlDocument();
document.LoadHtml(MessageMarkup.Compose(source,mentions));
// Text inside code, pre and links is left alone, so ":name:" there stays literal. ToArray takes a
// snapshot because the loop replaces nodes while it walks them.
foreach(var text in document.DocumentNode.Descendants().Where(n=>n.NodeType==HtmlAgilityPack.HtmlNodeType.Text&&!n.Ancestors().Any(a=>a.Name is "code" or "pre" or "a")).ToArray()){
    // The text is decoded first and re-encoded piece by piece below, so existing entities are not
    // encoded twice.
    var value=HtmlAgilityPack.HtmlEntity.DeEntitize(text.InnerText);
    // This matches a name of 1 to 32 characters with no colon or whitespace between two colons, as
    // in ":smile:".
    const string pattern=@":[^:\s]{1,32}:";
var output=new StringBuilder();var last=0;
// The timeout bounds matching on long input. Past 100 ms the regex throws
// RegexMatchTimeoutException.
foreach(Match match in Regex.Matches(value,pattern,RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100)))
{
    output.Append(WebUtility.HtmlEncode(value[last..match.Index]));
    // Names missing from the emoji store stay as plain encoded text, colons included.
    var encoded=WebUtility.HtmlEncode(match.Value);output.Append(MediaStore.Emojis.ContainsKey(match.Value.Trim(':'))
? $"<span data-type=\"emoji\" data-name=\"{WebUtility.HtmlEncode(match.Value.Trim(':'))}\" class=\"emoji-image\">{encoded}</span>"
: encoded);last=match.Index+match.Length;
}
output.Append(WebUtility.HtmlEncode(value[last..]));
var replacement=HtmlAgilityPack.HtmlNode.CreateNode("<span>" + output + "</span>");
 text.ParentNode?.ReplaceChild(replacement,text);
 }
return document.DocumentNode.InnerHtml;}
// Shared contextual actions.  The chosen message is captured when the menu opens; replying or the
// editor later target that message instead of whichever row most recently had hover/focus.
private void ShowMessageMenu(FrameworkElement element,MessageItem message){
var menu=new ContextMenu();
AddMenu(menu,Localization.T("回复"),()=>SetReply(message));
AddMenu(menu,Localization.T("在讨论串中回复"),()=>_=ShowThreadAsync(message));
AddMenu(menu,Localization.T("添加表情回应"),()=>ShowEmojiPicker(message.Id));
AddMenu(menu,Localization.T("复制文字"),()=>Clipboard.SetText(message.Text));
if(message.CanTranslate){AddMenu(menu,Localization.T("翻译成中文"),()=>OpenTranslation(message.Text,"zh-CN"));AddMenu(menu,Localization.T("翻译成英文"),()=>OpenTranslation(message.Text,"en"));}

if(CanManageChannel(Json.Int(message.Data["channelId"],0),"PIN_MESSAGES"))AddMenu(menu,message.Pinned?Localization.T("取消置顶"):Localization.T("置顶消息"),()=>_=Safe(()=>_server.MutateAsync("messages.setPinned",new{messageId=message.Id,pinned=!message.Pinned},default)));
if(message.UserId==_ownId)AddMenu(menu,Localization.T("编辑消息"),()=>_=EditMessageAsync(message));
if(message.UserId==_ownId||CanManageChannel(Json.Int(message.Data["channelId"],0),"MANAGE_MESSAGES"))AddMenu(menu,Localization.T("删除消息"),()=>_=DeleteMessageAsync(message));
menu.PlacementTarget=element;menu.IsOpen=true;
}
private void ShowSearch(){var panel=OpenDrawer(Localization.T(IsHome&&_channelId>0?"搜索这段私信":"搜索消息和文件"), "details");var query=UiKit.Input(panel,Localization.T("搜索关键词或使用筛选条件"));var results=new StackPanel();panel.Children.Add(UiKit.Text(Localization.T("筛选：from:用户名 · in:频道 · has:image/video/audio/file/link · before:日期 · after:日期 · scope:dms/all"), 11, "#F2F3F5",false));var generation=_drawerGeneration;int request=0;int? scope=IsHome&&_channelId>0?_channelId:null;JsonNode next=null;JsonNode nextFile=null;string searched="";var seen=new HashSet<string>();Button more=null;async Task Load(bool reset){
// A reset bumps the request counter, so responses from earlier queries are ignored once they
// arrive. An empty query only clears the results and hides "load more".
if(generation!=_drawerGeneration)return;if(reset){results.Children.Clear();seen.Clear();next=null;nextFile=null;searched=query.Text.Trim();request++;if(searched.Length<1){more.Visibility=Visibility.Collapsed;return;}}
// The cursors and query are copied before the await, so a reset during the request cannot change
// which page this call appends.
if(string.IsNullOrWhiteSpace(searched)||(!reset&&next==null&&nextFile==null))return;var currentRequest=request;var cursor=next;var fileCursor=nextFile;var currentQuery=searched;
try{var response=await RequestParser.RunAsync(new RequestReader(_settings.Server+"/search?q="+Uri.EscapeDataString(currentQuery)+(scope is int id?"&channel="+id:"")+(fileCursor!=null?"&fileBeforeMessageId="+fileCursor["messageId"]+"&fileBeforeId="+fileCursor["id"]:"")+(cursor!=null?"&before="+cursor["id"]:"")+"&limit=20"));
// The file list comes either grouped under items.files or flat under files. Each entry may nest
// its data under attachment, and entries without a message id are skipped.
response.EnsureSuccessStatusCode();var body=Json.Parse(await response.Content.ReadAsStringAsync());if(generation!=_drawerGeneration||currentRequest!=request)return;panel.Children.Add(UiKit.Text(Localization.T("关键词："+currentQuery+"，找到 ")+(Json.Int(body["total"])+Json.Int(body["fileTotal"]))+Localization.T(" 条"), 12, "#B5BAC1",false));var files=new List<(int MessageId,JsonNode File)>();foreach(var item in Json.Obj(body["items"]) is{} grouped?Json.Arr(grouped["files"]):Json.Arr(body["files"])){var file=Json.Obj(item["attachment"])??item;var messageId=Json.Int(item["messageId"],Json.Int(file["messageId"]));if(file!=null&&messageId!=0)files.Add((messageId,file));}
foreach(var file in files.Concat(Json.Arr(body["results"]).Select(m=>(Json.Int(m["id"]),m!)))){
var (messageId,value)=file;
// Results are keyed by channel and message id, so a message found both through a file and through
// text is shown only once across pages.
int channelId=Json.Int(value["channelId"]);var key=channelId+":"+messageId;if(!seen.Add(key))continue;
if(value["attachment"]!=null){AddMessageResult(results,value,channelId);continue;}
var messageCard=new StackPanel();messageCard.Children.Add(UiKit.Text("# "+Json.Str(value["channel"],Localization.T("未知频道"))+" · "+Json.Str(value["author"])+" · "+DateText(Json.Arr(value["attachments"]).Count> 0?Json.Str(value["attachments"]![0]!["createdAt"]):null),11,"#B5BAC1",false));
messageCard.Children.Add(new RichMessage{Html=Json.Str(value["content"],"")});
// The local cache may not contain the message yet, so the action carries the server identifiers.
UiKit.Button(messageCard,Localization.T("跳转到消息"),()=>JumpToMessageAsync(channelId,messageId),false);results.Children.Add(UiKit.Card(messageCard));}
foreach(var value in Json.Arr(body["files"])){int channelId=Json.Int(value["channelId"]);int messageId=Json.Int(value["messageId"]);var key=channelId+":attachment:"+messageId+":"+value["id"];var fileCard=new StackPanel();fileCard.Children.Add(UiKit.Text("# "+Json.Str(value["channel"],Localization.T("未知频道"))+" · "+Json.Str(value["author"])+" · "+DateText(Json.Str(value["createdAt"])),11,"#B5BAC1",false));
fileCard.Children.Add(new RichMessage{Html=EscapeHtml(Json.Str(value["fileName"]))+$" <a data-type=\"action\" data-action=\"locate:{messageId}\">{Localization.T("定位到消息")}</a>"});results.Children.Add(UiKit.Card(fileCard));}
// "Load more" stays visible only while either the message cursor or the file cursor has a further
// page.
SearchCursor(body,next,nextFile,out next,out nextFile);more.Visibility=next!=null||nextFile!=null?Visibility.Visible:Visibility.Collapsed;}catch(Exception exception)when(exception is RpcException or HttpRequestException){Notice(RpcError.Message(exception));}}
UiKit.Button(panel,Localization.T("搜索"),()=>Load(true),true);query.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;_=Load(true);}};panel.Children.Add(results);more=UiKit.Button(panel,Localization.T("加载更多结果"),()=>Load(false),false);more.Visibility=Visibility.Collapsed;
// Every edit starts a new search from scratch; the request counter drops any response that is
// still pending.
query.Focus();query.TextChanged+=(_,_)=>Load(true);}
private void AddMessageResult(Panel panel,JsonNode raw,int channelId){var message=MakeMessage(raw);var card=new StackPanel();var channel=Json.Str(raw["channelName"],"");card.Children.Add(UiKit.Text((string.IsNullOrEmpty(channel)?"":"# "+channel+" · ")+message.Author+" · "+message.Time,11,"#B5BAC1",false));card.Children.Add(new RichMessage{Html=Json.Str(raw["content"],"")});UiKit.Button(card,Localization.T("跳转到消息"),()=>JumpToMessageAsync(channelId,message.Id),false);panel.Children.Add(UiKit.Card(card));}
}
